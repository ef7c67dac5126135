/*
 * Builds an EndmillTool from one JSON tool-library entry by reading the shared sizes with
 * fallbacks. The toolType value then picks which ToolGenerator routine receives the tool, and the
 * extra fillet or angle value is read only for the type that uses it.
 */
using TordeTro.Helpers;
using TordeTro.Tools;

public static class ToolLibraryDeserializer
{
    public static EndmillTool FromJson(Newtonsoft.Json.Linq.JObject json)
    {
        string type = json.Value<string>("toolType") ?? "Flat";
        double dia = json.Value<double>("diameter");
        double length = json.Value<double>("length");
        int flutes = json.Value<int?>("fluteCount") ?? 2;
        int number = json.Value<int?>("toolNumber") ?? 1;
        // A missing name is built from the type text, e.g. "Bullnose Tool"; a missing flute count
        // falls back to 2 and a missing tool number to 1.
        string name = json.Value<string>("name") ?? (type + " Tool");

        var tool = new EndmillTool
        {
            Name = name,
            Diameter = dia,
            Length = length,
            FluteCount = flutes,
            ToolNumber = number
        };

        // Matching ignores case, and any unrecognised type is handled as flat.
        switch (type.ToLowerInvariant())
        {
            case "ballnose":
                ToolGenerator.GenerateBallnose(tool);
                break;
            case "bullnose":
                double fillet = json.Value<double>("fillet");
                ToolGenerator.GenerateBullnose(tool, fillet);
                break;
            case "chamfer":
                double angle = json.Value<double>("angle");
                ToolGenerator.GenerateChamfer(tool, angle);
                break;
            case "flat":
            default:
                ToolGenerator.GenerateFlat(tool);
                break;
        }

        return tool;
    }
}
