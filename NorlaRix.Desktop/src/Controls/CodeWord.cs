/*
 * Holds one word with its line and column, compared by value as a record.
 */
namespace NorlaRix.Desktop.Controls;

public sealed record CodeWord(string Word,int Line,int Column)
{
}
