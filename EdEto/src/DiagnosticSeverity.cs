using System.Text.Json.Serialization;
using Ed.Core;

namespace Ed.Eto {
    /// <summary>
    ///     The severity of a diagnostic, in decreasing order.
    /// </summary>
    [JsonConverter( typeof(LowerCaseStringEnumConverter<DiagnosticSeverity>))]
    public enum DiagnosticSeverity
    {
        /// <summary>An error.</summary>
        Error,

        /// <summary>A warning.</summary>
        Warning,

        /// <summary>Information only.</summary>
        Information,

        /// <summary>A hint, the lowest priority.</summary>
        Hint,
    }
}
