/*
 * Holds one fixed placement preset for each calculator family, which a Device is constructed with,
 * as ClassicDevice does. Most presets take photo size, inset and Mac scale from that family's
 * Photo class and add a family-specific key travel.
 */
namespace ValbeVio.WinForms;

/// <summary>How a calculator's photo is placed and how its keys move: photo size, inset,
/// Mac scale and key travel, per family.</summary>
internal sealed record PhotoGeometry(SizeF PhotoSize, PointF Inset, double MacScale, float KeyTravel)
{
    public static readonly PhotoGeometry Woodstock = new(ValbeVio.Woodstock.Photo.Size, ValbeVio.Woodstock.Photo.Inset, ValbeVio.Woodstock.Photo.MacScale, 2.5f);
    public static readonly PhotoGeometry Voyager = new(ValbeVio.Voyager.Photo.Size, ValbeVio.Voyager.Photo.Inset, ValbeVio.Voyager.Photo.MacScale, 2);
    public static readonly PhotoGeometry HP19C = new(ValbeVio.HP19C.Photo.Size, ValbeVio.HP19C.Photo.Inset, ValbeVio.HP19C.Photo.MacScale, 2.5f);
    public static readonly PhotoGeometry Spice = new(ValbeVio.Spice.Photo.Size, ValbeVio.Spice.Photo.Inset, ValbeVio.Spice.Photo.MacScale, 2.5f);
    public static readonly PhotoGeometry Classic = new(ValbeVio.Classic.Photo.Size, ValbeVio.Classic.Photo.Inset, ValbeVio.Classic.Photo.MacScale, 2.5f);
    /// <summary>
    /// The HP-65 copies the Classic preset with record with-syntax, changing only the photo size,
    /// so inset, Mac scale and travel stay shared.
    /// </summary>
    public static readonly PhotoGeometry ClassicHp65 = Classic with {PhotoSize = ValbeVio.Classic.Photo.Hp65Size};
    public static readonly PhotoGeometry HP01 = new(ValbeVio.HP01.Photo.Size, ValbeVio.HP01.Photo.Inset, ValbeVio.HP01.Photo.MacScale, 2);
    public static readonly PhotoGeometry HP41 = new(ValbeVio.HP41.Photo.Size, ValbeVio.HP41.Photo.Inset, ValbeVio.HP41.Photo.MacScale, 2.5f);
    public static readonly PhotoGeometry HP91 = new(ValbeVio.HP91.Photo.Size, ValbeVio.HP91.Photo.Inset, ValbeVio.HP91.Photo.MacScale, 4);
    /// <summary>
    /// The HP-67 uses a literal Mac scale of 0.48 instead of its Photo value, and its key travel of
    /// 5 is the largest here.
    /// </summary>
    public static readonly PhotoGeometry HP67 = new(ValbeVio.HP67.Photo.Size, ValbeVio.HP67.Photo.Inset, 0.48, 5);
    public static readonly PhotoGeometry Pioneer = new(ValbeVio.Pioneer.Photo.Size, ValbeVio.Pioneer.Photo.Inset, ValbeVio.Pioneer.Photo.MacScale, 4);
}
