/*
 * Maps free-text material names to PrintingMaterial values and back to display names through one
 * fixed table. Parse normalizes the input and each candidate the same way. It walks the table in
 * order, testing the display name and then each alias by exact or prefix match. The first hit
 * wins, and blank or unmatched text returns the fallback.
 */
using System.Collections.Generic;

namespace TordeTro.Helpers
{
  public static class FDMFilamentMaterials
  {
    private sealed class MaterialOption
    {
      public MaterialOption(string displayName, PrintingMaterial material, params string[] aliases)
      {
        DisplayName = displayName;
        Material = material;
        Aliases = aliases ?? System.Array.Empty<string>();
      }

      public string DisplayName { get; }
      public PrintingMaterial Material { get; }
      public IReadOnlyList<string> Aliases { get; }
    }

    /// <summary>
    /// Order matters because Parse returns the first matching option.
    /// </summary>
    private static readonly MaterialOption[] Options =
    {
      new MaterialOption("PLA", PrintingMaterial.PLA, "pla", "pla+", "plaplus"),
      new MaterialOption("PETG", PrintingMaterial.PETG, "petg", "pet-g", "pet", "copet"),
      new MaterialOption("ABS", PrintingMaterial.ABS, "abs"),
      new MaterialOption("ASA", PrintingMaterial.ASA, "asa"),
      new MaterialOption("Nylon", PrintingMaterial.Nylon, "nylon", "pa", "pa6", "pa12"),
      new MaterialOption("TPU", PrintingMaterial.TPU, "tpu", "flex", "flexible", "tpe")
    };

    /// <summary>
    /// Built once when the type initializes, so GetDisplayNames hands out the same array each time,
    /// in table order.
    /// </summary>
    private static readonly string[] DisplayNames = BuildDisplayNames();

    public static IReadOnlyList<string> GetDisplayNames()
    {
      return DisplayNames;
    }

    public static PrintingMaterial Parse(string text, PrintingMaterial fallback = PrintingMaterial.PLA)
    {
      if (string.IsNullOrWhiteSpace(text))
        return fallback;

      string normalized = Normalize(text);
      foreach (MaterialOption option in Options)
      {
        if (Matches(normalized, option.DisplayName))
          return option.Material;

        foreach (string alias in option.Aliases)
        {
          if (Matches(normalized, alias))
            return option.Material;
        }
      }

      return fallback;
    }

    public static string ToDisplayName(PrintingMaterial material)
    {
      foreach (MaterialOption option in Options)
      {
        if (option.Material == material)
          return option.DisplayName;
      }

      // A material missing from the table falls back to its enum name.
      return material.ToString();
    }

    private static bool Matches(string normalizedInput, string candidate)
    {
      string normalizedCandidate = Normalize(candidate);
      // The prefix test lets suffixed names match. "PLA-CF" normalizes to "placf" and matches
      // "pla", and "PA12-CF" matches "pa" under Nylon.
      return normalizedInput == normalizedCandidate || normalizedInput.StartsWith(normalizedCandidate, System.StringComparison.Ordinal);
    }

    private static string Normalize(string text)
    {
      return (text ?? string.Empty)
        .Trim()
        .ToLowerInvariant()
        .Replace(" ", string.Empty)
        .Replace("-", string.Empty)
        .Replace("_", string.Empty);
    }

    private static string[] BuildDisplayNames()
    {
      var values = new string[Options.Length];
      for (int i = 0; i < Options.Length; i++)
        values[i] = Options[i].DisplayName;

      return values;
    }
  }
}
