using System.Drawing;
using System.Windows.Forms;

namespace GalvaLio
{
    /// <summary>
    /// Pinta la barra oscura: el fondo de la marca, sin línea de borde, y el botón bajo el mouse
    /// (o apretado) más claro.
    /// </summary>
    internal class Pintor : ToolStripProfessionalRenderer
    {
        static readonly Color Fondo = ColorTranslator.FromHtml("#15151A");
        static readonly Color Encima = ColorTranslator.FromHtml("#2A2A33");
        static readonly Color Apretado = ColorTranslator.FromHtml("#3A3A45");

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (var b = new SolidBrush(Fondo)) e.Graphics.FillRectangle(b, e.AffectedBounds);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected && !e.Item.Pressed) return;
            using (var b = new SolidBrush(e.Item.Pressed ? Apretado : Encima))
                e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
        }
    }
}
