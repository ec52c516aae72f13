// The asset type the editor creates by name ("VirtualTexture, Assembly-CSharp").
public class VirtualTexture : ValreVio.VirtualTextureBase
{
}
