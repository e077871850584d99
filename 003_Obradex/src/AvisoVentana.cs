using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obradex
{
    // Ventana sin marco sobre Revit. WS_EX_NOACTIVATE hace que, al tocarla, la
    // ventana activa siga siendo la de Revit. El estilo se pone en
    // CreateParams, y además se tapan los activadores que llegan por
    // mensajes.
    internal sealed class AvisoVentana : Form
    {
        public AvisoVentana()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            TopMost = false;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // NOACTIVATE keeps focus in Revit; TOOLWINDOW keeps it out of Alt+Tab.
                cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Que no se active al pulsarla y que el ratón pase a lo que haya
            // debajo.
            if (m.Msg == WM_MOUSEACTIVATE)
            {
                // Clicks never activate the window, even where the style alone is not enough.
                m.Result = (IntPtr)MA_NOACTIVATE;
                return;
            }
            if (m.Msg == WM_NCHITTEST)
            {
                // Hit-testing returns transparent so mouse input goes to the window underneath.
                m.Result = (IntPtr)HTTRANSPARENT;
                return;
            }
            base.WndProc(ref m);
        }

        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int WM_NCHITTEST = 0x0084;
        private const int MA_NOACTIVATE = 3;
        private const int HTTRANSPARENT = -1;

        // No hay fondo que pintar; el relleno viene en OnPaint.
        protected override void OnPaintBackground(PaintEventArgs e) { }

        // El panel ya viene pintado: solo se dibuja en la esquina superior
        // izquierda de la ventana.
        public Bitmap Panel;
        protected override void OnPaint(PaintEventArgs e)
        {
            // Copied to a local so a concurrent swap of Panel cannot turn it null between check
            // and draw.
            Bitmap b = Panel;
            if (b != null) e.Graphics.DrawImageUnscaled(b, 0, 0);
        }
    }
}
