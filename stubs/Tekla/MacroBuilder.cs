// Stand-in for TeklaMacroBuilder (TeklaMacroBuilder): records the macro steps as lines and runs them into the current model's log, written for ZenviNia's calls.
using System.Collections.Generic;
using Tekla.Structures.Model;

namespace TeklaMacroBuilder
{
    public class MacroBuilder
    {
        private readonly List<string> mLines = new List<string>();

        public MacroBuilder Callback(string name, string parameter, string dialog)
        {
            return Add("Callback", name, parameter, dialog);
        }
        public MacroBuilder TabChange(string dialog, string tabName, string tab)
        {
            return Add("TabChange", dialog, tabName, tab);
        }
        public MacroBuilder ValueChange(string dialog, string field, string value)
        {
            return Add("ValueChange", dialog, field, value);
        }
        public MacroBuilder PushButton(string button, string dialog)
        {
            return Add("PushButton", button, dialog);
        }
        public MacroBuilder FileSelection(params string[] files)
        {
            return Add("FileSelection", files);
        }
        public void Run()
        {
            // Unlike the real builder, which plays the macro in Tekla, this one only stores the
            // text, so no dialog, value or button takes effect.
            Model.Running.Log.Add(string.Join("\n", mLines));
        }

        private MacroBuilder Add(string step, params string[] arguments)
        {
            List<string> quoted = new List<string>();
            foreach (string a in arguments)
                quoted.Add("\"" + (a ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            mLines.Add(step + "(" + string.Join(", ", quoted) + ");");
            return this;
        }
    }
}
