using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace CommonUI.Components;

/// <summary>
/// State-image indices for cells whose CheckState is
/// CheckState.Unchecked / CheckState.Checked / CheckState.Indeterminate, and the images drawn for them.
/// <c>None</c> (-1) marks no state image.
/// </summary>
public static class TriStateCheckBoxImages
{
    /// <summary>
    /// These indices are the image positions that Create adds, in this same order; reordering
    /// either one breaks the mapping.
    /// </summary>
    public const int Unchecked = 0;
    public const int Checked = 1;
    public const int Mixed = 2;
    public const int None = -1;

    /// <summary>The checkbox is drawn at 16px at 96 DPI and scaled up with the DPI; it never
    /// shrinks below 16px.</summary>
    private const int BaseSize = 16; 
    private const int BaseDpi = 96;

    /// <summary>Image edge length in pixels for the given DPI.</summary>
    public static int SizeFor(int dpi) => Math.Max(BaseSize, (int)Math.Round(BaseSize * dpi / (double)BaseDpi));

    public static (ImageList images, List<Bitmap> bitmaps) Create(int dpi = BaseDpi)
    {
        int size = SizeFor(dpi);
        var list = new ImageList { ImageSize = new Size(size, size) };
        CheckBoxState[] states = [CheckBoxState.UncheckedNormal, CheckBoxState.CheckedNormal, CheckBoxState.MixedNormal];
        var bitmaps = new List<Bitmap>(states.Length);
        foreach (var state in states)
        {
            var bmp = new Bitmap(size, size);
            // The Graphics is disposed before the bitmap is added, so drawing is finished by then.
            using (var g = Graphics.FromImage(bmp))
                Draw(g, state, size);

            list.Images.Add(bmp);
            bitmaps.Add(bmp);
        }
        return (list, bitmaps);
    }

    private static void Draw(Graphics g, CheckBoxState state, int size)
    {
        var rect = new Rectangle(0, 0, size, size);
        var element = state switch
        {
            CheckBoxState.CheckedNormal => VisualStyleElement.Button.CheckBox.CheckedNormal,
            CheckBoxState.MixedNormal => VisualStyleElement.Button.CheckBox.MixedNormal,
            _ => VisualStyleElement.Button.CheckBox.UncheckedNormal,
        };

        // The visual style renderer is only used when the element is actually defined;
        // otherwise fall back to ControlPaint, which draws at full size.
        if (Application.RenderWithVisualStyles && VisualStyleRenderer.IsElementDefined(element))
        {
            new VisualStyleRenderer(element).DrawBackground(g, rect);
        }
        else if(state is CheckBoxState.MixedNormal)
        {
            ControlPaint.DrawMixedCheckBox(g, rect, ButtonState.Checked);
        }
        else
        {
            // Any state other than Checked or Mixed is drawn unchecked.
            ControlPaint.DrawCheckBox(g, rect, state is CheckBoxState.CheckedNormal ? ButtonState.Checked : ButtonState.Normal);
        }
    }
}
