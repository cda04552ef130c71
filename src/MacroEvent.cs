using System.Windows.Forms;

namespace FoeHelper2
{
    /// <summary>
    /// One recorded macro step. Timestamp is in milliseconds; which other fields count depends on
    /// Type.
    /// </summary>
    public class MacroEvent
    {
        public MacroEventType Type { get; set; }
        public long Timestamp { get; set; }
        public int KeyCode { get; set; }
        public int MouseX { get; set; }
        public int MouseY { get; set; }
        public MouseButtons Button { get; set; }
        public int WheelDelta { get; set; }
        public string StepName { get; set; }
        public string TemplateName { get; set; }
        public int SearchOffsetX { get; set; }
        public int SearchOffsetY { get; set; }
        public int SearchSpread { get; set; }
        public int WaitTimeoutMs { get; set; }
        public MacroImageSearchMode ImageSearchMode { get; set; }
    }
}
