namespace Ed.Eto {
    /// <summary>
    ///     A catalogue of the themes built into the editor.
    /// </summary>
    public enum BuiltInTheme
    {
        /// <summary>The light colours of Visual Studio.</summary>
        VisualStudioLight,

        /// <summary>The dark colours of Visual Studio.</summary>
        VisualStudioDark,

        /// <summary>Stark black-and-white colours, for accessibility.</summary>
        HighContrastBlack,

        /// <summary>An unknown theme.</summary>
        Unknown,
    }
}
