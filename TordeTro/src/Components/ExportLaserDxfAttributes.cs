namespace TordeTro.Components
{
    /// <summary>
    /// The Save button under Export Laser DXF: Export GCode's button, laid out, drawn and answered
    /// the same way; it shows "Saved" after a successful write and a click writes the cached DXF.
    /// </summary>
    public class ExportLaserDxfAttributes : ExportGCodeAttributes
    {
        public ExportLaserDxfAttributes(ExportLaserDxfComponent owner)
            : base(owner, () => owner.SavedRecently, owner.TriggerSave)
        {
        }
    }
}
