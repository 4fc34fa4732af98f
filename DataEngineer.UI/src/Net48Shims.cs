using System.Runtime.CompilerServices;
using DataEngineer.UI.Controls;

namespace DataEngineer.UI;

/// <summary>
/// Members that newer frameworks have and net48 lacks, used by the UI as if they were built in.
/// </summary>
internal static class Net48Shims
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>
        /// TextBox.PlaceholderText came with .NET Core 3.0; here the box's cue banner shows the
        /// hint, set again whenever the handle is (re)created.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                var first = !Placeholders.TryGetValue(box, out _);
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                if (first) box.HandleCreated += (_, _) => CueBanner.Set(box, box.PlaceholderText);
                CueBanner.Set(box, value ?? "");
            }
        }
    }

    extension(Task task)
    {
        /// <summary>Task.IsCompletedSuccessfully came with .NET Core 2.0.</summary>
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
