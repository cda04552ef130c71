/*
 * Plain holder of horizontal and vertical scale factors of four kinds (DPI, geometry, effective,
 * cached), the active monitor's bounds and a Source label, with every factor starting at 1 and
 * Source at "default".
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FoeHelper2
{
    internal class ScalingModel
    {
        public Single DpiScaleX { get; set; } = 1f;
        public Single DpiScaleY { get; set; } = 1f;
        public Single GeometryScaleX { get; set; } = 1f;
        public Single GeometryScaleY { get; set; } = 1f;
        public Single EffectiveScaleX { get; set; } = 1f;
        public Single EffectiveScaleY { get; set; } = 1f;
        public Single CachedScaleX { get; set; } = 1f;
        public Single CachedScaleY { get; set; } = 1f;
        public Rectangle ActiveMonitorBounds { get; set; } = Rectangle.Empty;
        public String Source { get; set; } = "default";
    }
}
