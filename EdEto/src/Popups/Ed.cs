namespace Ed.Eto.Popups
{
    // Settings of the native popups. Declared here because inside this namespace the name Ed
    // binds to the namespace Ed before any using.
    internal static class Ed
    {
        /// <summary>
        /// Whether the signature popup shows its documentation; a click on it flips this.
        /// </summary>
        public static bool NativePopupsSignatureDocs { get; set; } = true;

        /// <summary>
        /// Whether the signature popup prefers the side below the caret; Monaco puts it above.
        /// </summary>
        public static bool NativePopupsSignatureBelow { get; }
    }
}
