/*
 * Shared colours for display segments and key labels. LedOff and DarkLabelBackground carry alpha;
 * passed as KeyLabelPainter's fill, a colour's alpha sets the patch's opacity.
 */
namespace ValbeVio.WinForms;

internal static class Palette
{
	public static readonly Color LedOn = Color.FromArgb(255, 41, 31);
	public static readonly Color LedOnOriginal = Color.FromArgb(255, 0, 0);
	public static readonly Color LedOff = Color.FromArgb(56, 115, 8, 8);
	public static readonly Color BlueLabel = Color.FromArgb(84, 173, 255);
	public static readonly Color BlueLabelOnLight = Color.FromArgb(13, 84, 217);
	public static readonly Color LightLabelBackground = Color.FromArgb(242, 237, 222);
	public static readonly Color OliveLabelBackground = Color.FromArgb(105, 99, 69);
	public static readonly Color DarkLabelBackground = Color.FromArgb(209, 0, 0, 0);
}
