/*
 * Turns a terminal output byte stream into calls on an IVtPerformer for printable characters,
 * control bytes, ESC and CSI sequences, and numbered OSC strings. Feed passes each byte to Step,
 * which handles CAN, SUB and ESC in every state and then routes the byte to the handler for the
 * current state. Each handler may move _state. The parameter, intermediate and prefix fields
 * belong to one sequence; Clear wipes them when an ESC starts a sequence and after a CSI dispatch.
 * Ground and the OSC collector share the UTF-8 decoding fields, and DCS and SOS/PM/APC content
 * bytes reach no callback.
 */
using System;

namespace NorlaRix.Core.Terminal;

public sealed class VtParser
{
    /// <summary>A state machine that can feed terminal output bytes and emit high-level events.</summary>
    private enum State
    {
        Ground,
        Escape,
        EscapeIntermediate,
        CsiEntry,
        CsiParam,
        CsiIntermediate,
        CsiIgnore,
        DcsEntry,
        DcsParam,
        DcsIntermediate,
        DcsPassthrough,
        DcsIgnore,
        OscString,
        SosPmApcString,
    }

    /// <summary>
    /// Parameters past the sixteenth are dropped without error, and a third intermediate byte marks
    /// the sequence as overflowed.
    /// </summary>
    private const int MaxParams = 16;
    private const int MaxIntermediates = 2;
    private const int MaxOscLength = 4096;

    private readonly IVtPerformer _performer;
    private State _state;

    /// <summary>
    /// A slot holds -1 when its parameter had no digits, so a handler can tell "omitted" from an
    /// explicit 0.
    /// </summary>
    private readonly int[] _params = new int[MaxParams];
    private int _paramCount;
    /// <summary>
    /// True once the current slot has received a digit; NextParam and PushDigit use it to decide
    /// whether the last slot is empty or being built.
    /// </summary>
    private bool _paramStarted;
    private readonly char[] _intermediates = new char[MaxIntermediates];
    private int _intermediateCount;
    private bool _intermediateOverflow;
    /// <summary>
    /// Private-marker byte ('&lt;' to '?') seen right after CSI, or '\0' when there is none.
    /// </summary>
    private char _prefix;
    /// <summary>
    /// OSC text is stored as UTF-16, so a character above U+FFFF takes two slots of this buffer.
    /// </summary>
    private readonly char[] _osc = new char[MaxOscLength];
    private int _oscLength;
    private bool _oscOverflow;
    /// <summary>
    /// Number of UTF-8 continuation bytes still expected; _utf8Rune holds the bits gathered so far.
    /// </summary>
    private int _utf8Pending;
    private int _utf8Rune;

    public VtParser(IVtPerformer performer)
    {
        _performer = performer;
    }

    public void Reset()
    {
        _state = State.Ground;
        Clear();
        _utf8Pending = 0;
        _utf8Rune = 0;
    }

    public void Feed(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i < data.Length; i++)
            Step(data[i]);
    }

    private void Step(byte b)
    {
        switch (b)
        {
            // CAN and SUB abort whatever sequence is open in any state, including a partial UTF-8
            // character and OSC text, and are still executed as controls.
            case 0x18:
            case 0x1A:
                _utf8Pending = 0;
                _oscLength = 0;
                _oscOverflow = false;
                _state = State.Ground;
                _performer.Execute(b);
                return;
            case 0x1B:
                _utf8Pending = 0;
                // An OSC string ended by ESC (as in ESC \) is dispatched before the new escape
                // starts, so the trailing '\' reaches EscDispatch separately.
                if (_state == State.OscString)
                    EndOsc();
                _state = State.Escape;
                Clear();
                return;
        }

        switch (_state)
        {
            case State.Ground: Ground(b); break;
            case State.Escape: Escape(b); break;
            case State.EscapeIntermediate: EscapeIntermediate(b); break;
            case State.CsiEntry: CsiEntry(b); break;
            case State.CsiParam: CsiParam(b); break;
            case State.CsiIntermediate: CsiIntermediate(b); break;
            case State.CsiIgnore: CsiIgnore(b); break;
            case State.DcsEntry: DcsEntry(b); break;
            case State.DcsParam: DcsParam(b); break;
            case State.DcsIntermediate: DcsIntermediate(b); break;
            case State.DcsPassthrough: DcsPassthrough(b); break;
            case State.DcsIgnore: DcsIgnore(b); break;
            case State.OscString: Osc(b); break;
            case State.SosPmApcString: SosPmApc(b); break;
        }
    }

    private void Ground(byte b)
    {
        if (_utf8Pending > 0)
        {
            // For example, E2 82 AC starts with rune 0x02, becomes 0x82, then (0x82 << 6) | 0x2C =
            // 0x20AC, which is printed when the count reaches zero.
            if ((b & 0xC0) == 0x80)
            {
                _utf8Rune = (_utf8Rune << 6) | (b & 0x3F);
                if (--_utf8Pending == 0)
                    _performer.Print(_utf8Rune);
                return;
            }

            // A non-continuation byte cuts the pending character short: U+FFFD stands in for it,
            // and the byte is then handled as new input.
            _utf8Pending = 0;
            _performer.Print(0xFFFD);
        }

        if (b < 0x20)
        {
            _performer.Execute(b);
        }
        else if (b < 0x7F)
        {
            _performer.Print(b);
        }
        else if (b == 0x7F)
        {
            // DEL: ignored in Ground.
        }
        else if ((b & 0xE0) == 0xC0)
        {
            _utf8Pending = 1;
            _utf8Rune = b & 0x1F;
        }
        else if ((b & 0xF0) == 0xE0)
        {
            _utf8Pending = 2;
            _utf8Rune = b & 0x0F;
        }
        else if ((b & 0xF8) == 0xF0)
        {
            _utf8Pending = 3;
            _utf8Rune = b & 0x07;
        }
        else
        {
            _performer.Print(0xFFFD);
        }
    }

    private void Escape(byte b)
    {
        // ESC interrupts any in-progress sequence (DCS, CSI, OSC pass-through, etc).
        if (b < 0x20)
        {
            _performer.Execute(b);
            return;
        }
        if (b >= 0x20 && b <= 0x2F)
        {
            Collect((char)b);
            _state = State.EscapeIntermediate;
        }
        else
        {
            // DEL leaves the parser in Escape, and any other final byte ends the escape right away
            // through EscDispatch.
            switch (b)
            {
                case 0x5B: // '['
                    _state = State.CsiEntry;
                    break;
                // The OSC buffer is reset here, not in Clear, so each OSC string starts empty.
                case 0x5D: // ']'
                    _state = State.OscString;
                    _oscLength = 0;
                    _oscOverflow = false;
                    break;
                case 0x50: // 'P'
                    _state = State.DcsEntry;
                    break;
                case 0x58: // 'X' '^' '_'
                case 0x5E:
                case 0x5F:
                    _state = State.SosPmApcString;
                    break;
                case 0x7F: // DEL
                    break;
                default:
                    _state = State.Ground;
                    _performer.EscDispatch((char)b, Intermediates);
                    break;
            }
        }
    }

    private void EscapeIntermediate(byte b)
    {
        if (b < 0x20)
        {
            _performer.Execute(b);
        }
        else if (b >= 0x20 && b <= 0x2F)
        {
            Collect((char)b);
        }
        else if (b == 0x7F)
        {
            // DEL ignored
        }
        else
        {
            _state = State.Ground;
            _performer.EscDispatch((char)b, Intermediates);
        }
    }

    private void CsiEntry(byte b)
    {
        if (b < 0x20)
        {
            _performer.Execute(b);
        }
        else if (b == 0x7F)
        {
            // DEL ignored
        }
        else if (b >= 0x30 && b <= 0x39 || b == 0x3B || b == 0x3A)
        {
            // The byte is handed to CsiParam again after the state change, so the first digit or
            // separator is not lost.
            _state = State.CsiParam;
            CsiParam(b);
        }
        else if (b >= 0x3C && b <= 0x3F)
        {
            // A prefix is accepted only as the first byte after CSI. For example, CSI ?25h
            // dispatches 'h' with Params [25] and prefix '?'.
            _prefix = (char)b;
            _state = State.CsiParam;
        }
        else if (b >= 0x20 && b <= 0x2F)
        {
            Collect((char)b);
            _state = State.CsiIntermediate;
        }
        else
        {
            Dispatch(b);
        }
    }

    private void CsiParam(byte b)
    {
        if (b < 0x20)
        {
            _performer.Execute(b);
        }
        else if (b == 0x7F)
        {
            // DEL ignored
        }
        else if (b >= 0x30 && b <= 0x39)
        {
            PushDigit(b - 0x30);
        }
        else if (b == 0x3B || b == 0x3A)
        {
            NextParam();
        }
        else if (b >= 0x3C && b <= 0x3F)
        {
            // A prefix byte in the middle of the parameters makes the sequence malformed, so it is
            // skipped up to its final byte.
            _state = State.CsiIgnore;
        }
        else if (b >= 0x20 && b <= 0x2F)
        {
            Collect((char)b);
            _state = State.CsiIntermediate;
        }
        else
        {
            Dispatch(b);
        }
    }

    private void CsiIntermediate(byte b)
    {
        if (b < 0x20)
        {
            _performer.Execute(b);
        }
        else if (b == 0x7F)
        {
            // DEL ignored
        }
        else if (b >= 0x20 && b <= 0x2F)
        {
            Collect((char)b);
        }
        else if (b >= 0x30 && b <= 0x3F)
        {
            // A parameter byte after an intermediate also makes the sequence malformed.
            _state = State.CsiIgnore;
        }
        else
        {
            Dispatch(b);
        }
    }

    /// <summary>
    /// Only a final byte (0x40 to 0x7E) ends the ignored sequence, and nothing is dispatched for
    /// it.
    /// </summary>
    private void CsiIgnore(byte b)
    {
        if (b < 0x20)
        {
            _performer.Execute(b);
        }
        else if (b >= 0x40 && b <= 0x7E)
        {
            _state = State.Ground;
        }
    }

    private void Dispatch(byte final)
    {
        // Return to Ground before invoking the performer so a handler may itself emit
        // CSI/OSC output (e.g. cursor-position reports) without re-entering a stale state.
        _state = State.Ground;
        // Bytes from 0x80 up can reach here as a "final" byte; they end the sequence without a
        // dispatch, as does an intermediate overflow.
        if (final >= 0x40 && final <= 0x7E && !_intermediateOverflow)
            _performer.CsiDispatch((char)final, Params, Intermediates, _prefix);
        Clear();
    }

    /// <summary>
    /// DCS parameters, intermediates and data are only tracked to find where the string ends; none
    /// of them is stored.
    /// </summary>
    private void DcsEntry(byte b)
    {
        if (b >= 0x30 && b <= 0x39 || b == 0x3B)
        {
            _state = State.DcsParam;
        }
        else if (b >= 0x20 && b <= 0x2F)
        {
            _state = State.DcsIntermediate;
        }
        else if (b >= 0x3C && b <= 0x3F)
        {
            _state = State.DcsParam;
        }
        else if (b >= 0x40 && b <= 0x7E)
        {
            _state = State.DcsPassthrough;
        }
        else
        {
            _state = State.DcsIgnore;
        }
    }

    private void DcsParam(byte b)
    {
        if (b >= 0x30 && b <= 0x39 || b == 0x3B)
        {
            // stay
        }
        else if (b >= 0x20 && b <= 0x2F)
        {
            _state = State.DcsIntermediate;
        }
        else if (b >= 0x40 && b <= 0x7E)
        {
            _state = State.DcsPassthrough;
        }
        else
        {
            _state = State.DcsIgnore;
        }
    }

    private void DcsIntermediate(byte b)
    {
        if (b >= 0x20 && b <= 0x2F)
        {
            // stay
        }
        else if (b >= 0x40 && b <= 0x7E)
        {
            _state = State.DcsPassthrough;
        }
        else
        {
            _state = State.DcsIgnore;
        }
    }

    private void DcsPassthrough(byte b)
    {
        // The single byte 0x9C ends the string. ESC, CAN or SUB, handled in Step, also leave these
        // states.
        if (b == 0x9C) _state = State.Ground;
    }

    private void DcsIgnore(byte b)
    {
        if (b == 0x9C) _state = State.Ground;
    }

    private void Osc(byte b)
    {
        // BEL, and 0x9C outside a UTF-8 character, end the string. Other control bytes are
        // skipped, so they never appear in the dispatched text.
        if (b == 0x07 || (b == 0x9C && _utf8Pending == 0))
        {
            EndOsc();
        }
        else if (b < 0x20)
        {
            // other control bytes are not part of OSC content, ignore
        }
        else if (_utf8Pending > 0 && (b & 0xC0) == 0x80)
        {
            // The decoded character is appended only when its last continuation byte arrives.
            _utf8Rune = (_utf8Rune << 6) | (b & 0x3F);
            if (--_utf8Pending == 0)
                AppendOsc(_utf8Rune);
        }
        else
        {
            // A broken character inside OSC text becomes U+FFFD, just as it does in Ground.
            if (_utf8Pending > 0)
            {
                _utf8Pending = 0;
                AppendOsc(0xFFFD);
            }

            if (b < 0x80)
            {
                AppendOsc(b);
            }
            else if ((b & 0xE0) == 0xC0)
            {
                _utf8Pending = 1;
                _utf8Rune = b & 0x1F;
            }
            else if ((b & 0xF0) == 0xE0)
            {
                _utf8Pending = 2;
                _utf8Rune = b & 0x0F;
            }
            else if ((b & 0xF8) == 0xF0)
            {
                _utf8Pending = 3;
                _utf8Rune = b & 0x07;
            }
            else
            {
                AppendOsc(0xFFFD);
            }
        }
    }

    private void AppendOsc(int rune)
    {
        if (rune > 0x10FFFF)
            rune = 0xFFFD;
        // For example, U+1F600 minus 0x10000 is 0xF600, which gives 0xD800 + 0x3D = 0xD83D and
        // 0xDC00 + 0x200 = 0xDE00.
        int needed = rune > 0xFFFF ? 2 : 1;
        // Once a character does not fit, the flag is set and EndOsc drops the whole string instead
        // of dispatching a cut-off one.
        if (_oscLength + needed > MaxOscLength)
        {
            _oscOverflow = true;
            return;
        }
        if (needed == 2)
        {
            rune -= 0x10000;
            _osc[_oscLength++] = (char)(0xD800 + (rune >> 10));
            _osc[_oscLength++] = (char)(0xDC00 + (rune & 0x3FF));
        }
        else
        {
            _osc[_oscLength++] = (char)rune;
        }
    }

    private void EndOsc()
    {
        _state = State.Ground;
        _utf8Pending = 0;
        if (_oscOverflow)
        {
            _oscLength = 0;
            _oscOverflow = false;
            return;
        }

        // parse command and data: "<num>;<rest>"
        Span<char> buf = _osc.AsSpan(0, _oscLength);
        // For example, "0;title" gives command 0 and data "title", and "52;c;x" gives command 52
        // and data "c;x". Text without ';' or with a non-digit before it is dropped, and ";x"
        // gives command 0.
        int semi = buf.IndexOf(';');
        int command = 0;
        ReadOnlySpan<char> data = ReadOnlySpan<char>.Empty;

        if (semi >= 0)
        {
            for (int i = 0; i < semi; i++)
            {
                char c = buf[i];
                if (c < '0' || c > '9') { command = -1; break; }
                command = command * 10 + (buf[i] - '0');
            }
            // data is a view into _osc and is only valid during the OscDispatch call, because the
            // next OSC string overwrites the buffer.
            data = buf[(semi + 1)..];
        }
        else
        {
            command = -1;
        }

        _oscLength = 0;
        if (command >= 0)
            _performer.OscDispatch(command, data);
    }

    private void SosPmApc(byte b)
    {
        if (b == 0x9C) _state = State.Ground;
    }

    /// <summary>
    /// Only the slots filled by the current sequence are exposed; later slots may still hold values
    /// from earlier sequences.
    /// </summary>
    private ReadOnlySpan<int> Params => _params.AsSpan(0, _paramCount);

    private ReadOnlySpan<char> Intermediates => _intermediates.AsSpan(0, _intermediateCount);

    private void Clear()
    {
        _paramCount = 0;
        _paramStarted = false;
        _intermediateCount = 0;
        _intermediateOverflow = false;
        _prefix = '\0';
    }

    private void Collect(char c)
    {
        if (_intermediateCount < MaxIntermediates)
            _intermediates[_intermediateCount++] = c;
        else
            _intermediateOverflow = true;
    }

    private void PushDigit(int digit)
    {
        // Start a parameter on the first digit, and on the first digit of each new
        // parameter (CsiParam opens the next slot when it sees ';'). NextParam pre-opens
        // a slot for a leading ';', so the _paramStarted guard stops a digit that follows
        // ';' from appending to (and overflowing past) that pre-opened slot.
        if (_paramCount == 0)
        {
            _paramCount = 1;
            _params[0] = 0;
        }
        else if (!_paramStarted)
        {
            _params[_paramCount - 1] = 0;
        }
        _paramStarted = true;

        // When the first value passes 0xFFFF, the next digit pins it to 0xFFFF, so long digit runs
        // cannot overflow int.
        if (_paramCount <= MaxParams)
        {
            ref int p = ref _params[_paramCount - 1];
            p = p > 0xFFFF ? 0xFFFF : p * 10 + digit;
        }
    }

    /// <summary>
    /// For example, CSI ;5H first fills slot 0 with -1, then opens slot 1 as -1, and '5' replaces
    /// that with 5, giving Params [-1, 5].
    /// </summary>
    private void NextParam()
    {
        if (_paramCount == 0)
        {
            _params[0] = -1;
            _paramCount = 1;
        }
        else if (!_paramStarted)
        {
            _params[_paramCount - 1] = -1;
        }

        // With sixteen slots already in use, no new slot opens, so any later digits keep going
        // into the last slot.
        if (_paramCount < MaxParams)
            _params[_paramCount++] = -1;

        _paramStarted = false;
    }
}
