/*
 * Checks the standards validation of the colorimetric setup dialog. The dialog opens with a
 * quadratic curve and two standards, then the test changes the standard count and the
 * concentrations, asserting the validity flag and the error text after each change.
 */
using System.Collections.Generic;
using Pegasus.Client.Core.Resources.Localization;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.Protein;
using Pegasus.Common.Constants;
using Prism.Services.Dialogs;
using Xunit;

namespace Pegasus.Client.Modules.Protein.Tests
{
    public class ColorimetricsSetupTests
    {
        [Fact]
        public void StandardsCheckRefusesTooFewAndDuplicateStandardsAndAcceptsAValidSet()
        {
            var setup = new ColorimetricsSetupViewModel(null);
            setup.OnDialogOpened(new DialogParameters
            {
                { "SelectedCurveType", ColorimetricsCurveType.Quadratic },
                { "SelectedStandardAmount", 1 },
                { "Standards", new List<StandardDataInfo>
                    {
                        new StandardDataInfo { StandardId = 0, IsReference = true, Concentration = 0 },
                        new StandardDataInfo { StandardId = 1, Concentration = 0.5 }
                    }
                }
            });

            Assert.False(setup.IsValidStandard);
            // The two entries, the reference at 0 and 0.5, fall short of the three that the check
            // asks for with a quadratic curve, so the reference counts toward that minimum.
            Assert.Contains(string.Format(Strings.strNeedMinNumStandards, 3), setup.InvalidStandardString);

            // Two standards plus the reference make three entries, which clears the count message.
            // Setting entry 2 to 0.5 repeats entry 1, so only the duplicate message remains.
            setup.SelectedStandardAmount = 2;
            setup.StandardConcentrations[2].Concentration = 0.5;
            Assert.False(setup.IsValidStandard);
            Assert.Contains(Strings.strDuplicateStdConcentration, setup.InvalidStandardString);
            Assert.DoesNotContain(string.Format(Strings.strNeedMinNumStandards, 3), setup.InvalidStandardString);

            // With 0, 0.5 and 1.0 every rule passes, and the error text is expected to be empty
            // rather than null.
            setup.StandardConcentrations[2].Concentration = 1.0;
            Assert.True(setup.IsValidStandard);
            Assert.Equal(string.Empty, setup.InvalidStandardString);
        }
    }
}
