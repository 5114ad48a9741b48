/*
 * Validates a WPF binding group at group level. When the start signal is internal, the gate
 * pattern's summed ticks must be strictly below the frame period. Otherwise the group passes
 * unchecked.
 */
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Data;

namespace ObmeTo
{
    public class GateValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int totalGateTicks = 0;
            // The value is read as the BindingGroup, so this rule belongs on a group; an empty
            // group passes.
            BindingGroup myBindingGroup = value as BindingGroup;
            if (myBindingGroup.BindingExpressions.Count != 0)
            {
                // The view model is taken from the group's second item, so item order matters.
                SignalConfigViewModel configVM = myBindingGroup.Items[1] as SignalConfigViewModel;

                if (configVM.StartIsInternal)
                {
                    foreach (SignalPatternEntry entry in configVM.GatePattern)
                    {
                        // Example: entries 100, 200 and 300 sum to 600, which fails at a frame
                        // period of 600 because the check is strict.
                        totalGateTicks = totalGateTicks + entry.ReqValue;
                    }
                    if (totalGateTicks < configVM.FramePeriodNanoseconds)
                    {
                        return ValidationResult.ValidResult;
                    }
                    else
                    {
                        return new ValidationResult(false,
                        "Check that total gate pattern does not exceed frame period and 65536 ticks");
                    }
                }
                else
                {
                    return ValidationResult.ValidResult;
                }
                
            }
            else
            {
                return ValidationResult.ValidResult;
            }
        }
    }
}
