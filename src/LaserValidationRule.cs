/*
 * Validates a WPF binding group by summing the laser sync-out pattern and requiring the total to
 * be strictly below the frame period, whatever the start source.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObmeTo
{
    public class LaserValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            int totalLaserTicks = 0;
            BindingGroup myBindingGroup = value as BindingGroup;
            if (myBindingGroup.BindingExpressions.Count != 0)
            {
                // As in the gate rule, the view model is the group's second item, and an empty
                // group passes.
                SignalConfigViewModel configVM = myBindingGroup.Items[1] as SignalConfigViewModel;


                foreach (SignalPatternEntry entry in configVM.LaserSyncOutPattern)
                {
                    // Every entry counts, whether ON or OFF; an empty pattern sums to zero and
                    // passes for any positive frame period.
                    totalLaserTicks = totalLaserTicks + entry.ReqValue;
                }
                if (totalLaserTicks < configVM.FramePeriodNanoseconds)
                {
                    return ValidationResult.ValidResult;
                }
                return new ValidationResult(false,
                "Check that total laser pattern does not exceed frame period and 65536 ticks");
            }
            else
            {
                return ValidationResult.ValidResult;
            }
        }
    }
}
