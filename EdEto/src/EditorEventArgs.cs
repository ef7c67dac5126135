using System;
using Ed.Core.Json2DotnetTypes;

namespace Ed.Eto
{
    /// <summary>
    /// Carries a monaco-editor keyboard event through a standard .NET event.
    /// </summary>
    internal class KeyDownEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the monaco-editor keyboard event.
        /// </summary>
        public KeyboardEvent KeyboardEvent { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="KeyDownEventArgs" /> class.
        /// </summary>
        /// <param name="keyboardEvent">The monaco-editor keyboard event.</param>
        public KeyDownEventArgs(KeyboardEvent keyboardEvent)
        {
            KeyboardEvent = keyboardEvent;
        }
    }

    /// <summary>
    /// Carries a monaco-editor content change through a standard .NET event.
    /// </summary>
    internal class ModelContentChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the monaco-editor content changed event.
        /// </summary>
        public ModelContentChangedEvent ModelContentChangedEvent { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ModelContentChangedEventArgs" /> class.
        /// </summary>
        /// <param name="modelContentChangedEvent">The monaco-editor content changed event.</param>
        public ModelContentChangedEventArgs(ModelContentChangedEvent modelContentChangedEvent)
        {
            ModelContentChangedEvent = modelContentChangedEvent;
        }
    }
}
