namespace TordeTro.Tools
{
    // Saved as integers by the tool library and the components' Write/Read: keep the member order.

    public enum EndmillToolType { Flat, Ballnose, Bullnose, Chamfer, Tapered }

    public enum ToolMaterial { HSS, Carbide, Cobalt }

    public enum ToolCoating { Uncoated, TiN, TiAlN, AlTiN, ZrN, DLC, Diamond }

    public enum TaperedTipType { Sharp, Ball, Flat }
}
