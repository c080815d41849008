using System;
using System.IO;
using System.Reflection;

namespace WeltaFen;

internal static class RewardDefaults
{
    /// <summary>
    /// Reads a text file embedded under the "CalsafenRewards.Defaults." resource prefix; the file
    /// name is case-sensitive.
    /// </summary>
    internal static string Read(string fileName)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalsafenRewards.Defaults." + fileName);
        // A missing resource throws rather than returning an empty string.
        if (stream == null) throw new InvalidOperationException("Missing reward defaults: " + fileName);
        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
