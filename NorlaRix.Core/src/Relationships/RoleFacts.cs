using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// ひとつの役割：<paramref name="Role"/> を、
/// <paramref name="Reason"/> を根拠に、<paramref name="Evidence"/> の強さで担っている
/// という事実。
/// </summary>
public sealed record RoleFact(
    SymbolRole Role,
    RoleEvidence Evidence,
    string Reason);

/// <summary>
/// ある役割について、どの根拠から何件認められたかの内訳。
/// <paramref name="Total"/> は <see cref="Role"/> の総数。
/// </summary>
public sealed record RoleProvenance(
    SymbolRole Role,
    int Total,
    int Declared,
    int FileIdentity,
    int Structural,
    int Convention)
{
    /// <summary>確かな根拠（宣言 + ファイルの同一性）で認めたもの</summary>
    public int Certain => Declared + FileIdentity;

    /// <summary>構造・規約から推測したもの</summary>
    public int Inferred => Structural + Convention;

    /// <summary>
    /// Zero Total yields 0 rather than dividing by zero. Math.Round rounds halves to even, so 1 of
    /// 8 (12.5) gives 12, while 2 of 3 (66.67) gives 67.
    /// </summary>
    public int CertainPercent => Total == 0 ? 0 : (int)Math.Round(Certain * 100.0 / Total);

    /// <summary>「Role ×N — 内訳」の形に整形する</summary>
    public string Summary()
    {
        List<string> parts = new(4);
        if (Declared > 0) parts.Add($"{Declared} declared");
        if (FileIdentity > 0) parts.Add($"{FileIdentity} by file identity");
        if (Structural > 0) parts.Add($"{Structural} inferred from structure");
        if (Convention > 0) parts.Add($"{Convention} by naming convention");

        // When every count is zero, the text ends with a bare "— ".
        return $"{Role} ×{Total} — {string.Join(", ", parts)}";
    }
}
