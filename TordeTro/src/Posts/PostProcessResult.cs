namespace TordeTro.Posts
{
    /// <summary>Holds the result of a post-processing pass.</summary>
    public class PostProcessResult
    {
        /// <summary>The G-code that was processed (raw, unmodified input).</summary>
        public string OriginalGCode { get; init; } = string.Empty;

        /// <summary>The post-processed G-code.</summary>
        public string PostedGCode { get; init; } = string.Empty;

        /// <summary>Number of lines in the original G-code.</summary>
        public int OriginalLineCount { get; init; }

        /// <summary>Number of lines in the post-processed G-code.</summary>
        public int PostedLineCount { get; init; }

        /// <summary>
        /// Number of lines whose content was changed by the post-processor.
        /// </summary>
        public int ChangedLineCount { get; init; }

        /// <summary>Lines inserted as header.</summary>
        public int InsertedHeaderLineCount { get; init; }

        /// <summary>Lines appended as footer.</summary>
        public int InsertedFooterLineCount { get; init; }

        /// <summary>Blank lines removed during post-processing.</summary>
        public int RemovedBlankLineCount { get; init; }

        /// <summary>
        /// Suggested file extension for the output, ".gcode" by default.
        /// </summary>
        public string SuggestedExtension { get; init; } = ".gcode";
    }
}
