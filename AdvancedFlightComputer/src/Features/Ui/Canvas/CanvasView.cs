using System;
using Brutal.Numerics;

namespace AdvancedFlightComputer.Features.Ui.Canvas
{
    /// <summary>
    /// Data->screen mapping and interaction for one plot.
    /// The drawn rect is in <see cref="Min"/>/<see cref="Max"/>; X0..X1 and Y0..Y1 are the
    /// world range shown. Each axis has its own pixel scale.
    /// </summary>
    internal sealed class CanvasView
    {
        /// <summary>Zoom factor of one step.</summary>
        const double ZoomStep = 1.15;
        const double MinSpan = 0.001;

        public double X0, X1 = 1, Y0, Y1 = 1;

        /// <summary>Canvas rect, in screen coordinates.</summary>
        public float2 Min, Max;

        public float Width => Max.X - Min.X;
        public float Height => Max.Y - Min.Y;
        public double ScaleX => Width / Math.Max(X1 - X0, MinSpan);
        public double ScaleY => Height / Math.Max(Y1 - Y0, MinSpan);

        // <summary>
        // True once the player has zoomed or panned. Until then the view refits to
        // whatever it is asked to show.
        // </summary>
        public bool UserView;

        public void SetRect(float2 min, float2 max) { Min = min; Max = max; }

        public float Sx(double x) => (float)(Min.X + (x - X0) * ScaleX);
        public float Sy(double y) => (float)(Max.Y - (y - Y0) * ScaleY);
        public float2 ToScreen(double x, double y) => new(Sx(x), Sy(y));
        public double ToWorldX(float sx) => X0 + (sx - Min.X) / ScaleX;
        public double ToWorldY(float sy) => Y0 + (Max.Y - sy) / ScaleY;

        // <summary>
        // Data-driven framing, skipped once the player has taken over the view.
        // Each span is kept at least MinSpan wide.
        // </summary>
        public void Fit(double x0, double x1, double y0, double y1)
        {
            if (UserView)
                return;
            X0 = x0; X1 = Math.Max(x1, x0 + MinSpan);
            Y0 = y0; Y1 = Math.Max(y1, y0 + MinSpan);
        }

        /// <summary>
        /// Zoom by <paramref name="factorX"/>/<paramref name="factorY"/> (&gt;1 in),
        /// keeping the world point under <paramref name="screen"/> fixed.
        /// </summary>
        void ZoomAbout(float2 screen, double factorX, double factorY)
        {
            var c = ToWorldX(screen.X);
            X0 = c - (c - X0) / factorX;
            X1 = c + (X1 - c) / factorX;
            var d = ToWorldY(screen.Y);
            Y0 = d - (d - Y0) / factorY;
            Y1 = d + (Y1 - d) / factorY;
            UserView = true;
        }

        /// <summary>Back to the free fit.</summary>
        public void Reset() => UserView = false;
    }
}
