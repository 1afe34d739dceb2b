namespace Melnoren.Commons;

public static class MelnorenUtils
{
    private const string CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

    /// <summary>
    /// Letters and digits picked at random, for the suffix of generated codes.
    /// </summary>
    public static string RandomString(int length)
    {
        return string.Concat(Enumerable.Range(0, length).Select(_ => CHARS[Random.Shared.Next(CHARS.Length)]));
    }
}
