/*
 * Shows a NumericUpDown drop-down under the grid cell, seeded with the current value and bounded
 * by MinMax when present. DropDownControl blocks until the drop-down closes, and the spinner's
 * value is then returned as an int.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace JalriNia.Utility.ComponentModel
{
    /// <summary>
    /// Edits an integer property in the property grid with a drop-down NumericUpDown bounded by the
    /// property's MinMax range.
    /// </summary>
    public class NumericUpDownTypeEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.DropDown;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IWindowsFormsEditorService service = provider == null ? null : (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
            // Without the editor service there is nowhere to show the drop-down, so the value
            // comes back unchanged.
            if (service == null) return value;

            using (NumericUpDown upDown = new NumericUpDown())
            {
                MinMaxAttribute range = context == null || context.PropertyDescriptor == null ? null : (MinMaxAttribute)context.PropertyDescriptor.Attributes[typeof(MinMaxAttribute)];
                if (range != null)
                {
                    upDown.Minimum = range.Min;
                    upDown.Maximum = range.Max;
                }
                // Clamped because setting Value outside Minimum..Maximum throws: with range 1..10,
                // a stored 15 is shown as 10.
                upDown.Value = Math.Min(upDown.Maximum, Math.Max(upDown.Minimum, Convert.ToDecimal(value)));
                service.DropDownControl(upDown);
                return (int)upDown.Value;
            }
        }
    }
}
