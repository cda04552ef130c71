using System;
using System.Collections.Generic;
using System.Windows;

namespace FoeHelper2
{
    /// <summary>
    /// Opens the image-search dialog, then the step editor for a new step, collects the steps
    /// they create and prints them.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var steps = new List<MacroEvent>();

            var searchWindow = new MacroImageSearchWindow();
            searchWindow.ShowDialog();
            if (searchWindow.CreatedEvent != null) steps.Add(searchWindow.CreatedEvent);

            var editWindow = new MacroStepEditWindow(null, steps);
            editWindow.ShowDialog();
            if (editWindow.IsSaved) steps.Add(editWindow.CreatedEvent);

            foreach (MacroEvent step in steps)
            {
                string fields = step.Type switch
                {
                    MacroEventType.KeyDown or MacroEventType.KeyUp => $"key {step.KeyCode}",
                    MacroEventType.MouseWheel => $"at {step.MouseX},{step.MouseY} delta {step.WheelDelta}",
                    MacroEventType.MouseMove => $"at {step.MouseX},{step.MouseY}",
                    MacroEventType.ImageSearchClick => $"template {step.TemplateName} {step.ImageSearchMode} offset {step.SearchOffsetX},{step.SearchOffsetY} spread {step.SearchSpread} timeout {step.WaitTimeoutMs} ms",
                    _ => $"{step.Button} at {step.MouseX},{step.MouseY}"
                };
                Console.WriteLine($"{step.StepName}: {step.Type} at {step.Timestamp} ms, {fields}");
            }
            app.Shutdown();
        }
    }
}
