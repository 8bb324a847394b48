/*
 * Supplies the fixed lookup data that the measure views and setup dialogs bind to: protein units
 * and their conversion factors, optional result columns per application, predefined protein types,
 * A205 methods, dye units and colorimetric curve types. Each list getter builds a new list on
 * every call, so a caller may change the list it gets without affecting later callers. Column
 * lists number their entries in the order given. For colorimetric assays, the column name depends
 * on the assay through GetColorimetricsProteinWavelength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Constants;

namespace Pegasus.Client.Core.Domain
{
    /// <summary>The module's fixed lists: units, protein types, optional columns, curve types, assay wavelengths.</summary>
    public static class DomainHelper
    {
        /// <summary>
        /// Each Factor converts from mg/mL: 1 mg/mL equals 1000 µg/mL.
        /// </summary>
        private static readonly List<ProteinUnit> ProteinUnitList = new List<ProteinUnit>
        {
            new ProteinUnit { UnitId = ProteinUnitsEnum.MgPerMl, Name = "mg/mL", Factor = 1 },
            new ProteinUnit { UnitId = ProteinUnitsEnum.UgPerMl, Name = "µg/mL", Factor = 1000 }
        };

        public static ProteinUnit GetProteinUnitById(ProteinUnitsEnum unitId)
        {
            // Returns the shared instance, and throws for an id that is not listed, such as an
            // undefined value cast to the enum.
            return ProteinUnitList.First(u => u.UnitId == unitId);
        }

        public static List<ProteinUnit> GetProteinUnits()
        {
            // Returns a new list that holds the same unit objects.
            return ProteinUnitList.ToList();
        }

        public static IEnumerable<DynamicColumn> GetProteinA205DynamicColumns()
        {
            return Columns("A280", "A205/A280");
        }

        public static IEnumerable<DynamicColumn> GetProteinA280DynamicColumns()
        {
            return Columns("A260", "A260/A280", "Ext. Coeff.");
        }

        public static List<DynamicColumn> GetProteinsAndLabelsDynamicColumns()
        {
            return Columns("A260/A280", "Dye 1 Abs", "Dye 2 Abs");
        }

        public static IEnumerable<DynamicColumn> GetColorimetricsDynamicColumns(string applicationType)
        {
            // For BCA this gives the columns "A562" and "Replicate".
            return Columns("A" + GetColorimetricsProteinWavelength(applicationType), "Replicate");
        }

        public static IEnumerable<ProteinType> GetPredefinedProteinA280Types()
        {
            // ExtCoeff holds the E 1% value. A value of 10 means an absorbance of 10 at 10 mg/mL,
            // which is 1 per mg/mL, so the first entry reads absorbance directly as mg/mL.
            return new List<ProteinType>
            {
                new ProteinType { Name = "1 Abs = 1 mg/mL", Type = ProteinTypeEnum.ProteinA280, ExtCoeff = 10 },
                new ProteinType { Name = "BSA", Type = ProteinTypeEnum.BSA, ExtCoeff = 6.67, MWkda = 66.4, Epsilon1000 = 43.824 },
                new ProteinType { Name = "IgG", Type = ProteinTypeEnum.IgG, ExtCoeff = 13.7, MWkda = 150, Epsilon1000 = 210 },
                new ProteinType { Name = "Lysozyme", Type = ProteinTypeEnum.Lysozyme, ExtCoeff = 26.4, MWkda = 14.3, Epsilon1000 = 37.752 },
                new ProteinType { Name = "Other protein (E 1%)", Type = ProteinTypeEnum.OtherProteinE11Percent, ExtCoeff = 10 },
                new ProteinType { Name = "Other protein (ε + MW)", Type = ProteinTypeEnum.OtherProtein, MWkda = 66.4, Epsilon1000 = 43.824, IsMolar = true }
            };
        }

        public static IEnumerable<ProteinType> GetPredefinedProteinsLabelsTypes()
        {
            // Proteins & Labels offers the same list as A280, built fresh on each call.
            return GetPredefinedProteinA280Types();
        }

        public static IEnumerable<Tuple<string, ProteinA205Type>> GetPredefinedProteinA205Types()
        {
            return new List<Tuple<string, ProteinA205Type>>
            {
                Tuple.Create("A205 ε = 31", ProteinA205Type.Method31),
                Tuple.Create("Scopes", ProteinA205Type.Scopes),
                Tuple.Create("Other protein (E 1%)", ProteinA205Type.Other)
            };
        }

        public static IEnumerable<string> GetDyesUnitsArray()
        {
            return new[] { "µM", "nM" };
        }

        public static IEnumerable<Tuple<string, ColorimetricsCurveType>> GetPredefinedColorimetricsCurveTypes()
        {
            // Yields one entry per curve type in declaration order, each labeled with its enum
            // name: Linear, Quadratic, Cubic, PointToPoint, Interpolation.
            return Enum.GetValues(typeof(ColorimetricsCurveType)).Cast<ColorimetricsCurveType>()
                .Select(t => Tuple.Create(t.ToString(), t)).ToList();
        }

        /// <summary>The wavelength (nm) at which the assay reads the protein, "562" for BCA.</summary>
        public static string GetColorimetricsProteinWavelength(string applicationType)
        {
            // Names are matched exactly and case-sensitively. Any other name, including null, gets
            // BCA's 562.
            switch (applicationType)
            {
                case "ProteinBradford":
                    return "595";
                case "ProteinLowry":
                    return "650";
                case "ProteinPierce660nm":
                    return "660";
                default:
                    return "562";
            }
        }

        private static List<DynamicColumn> Columns(params string[] names)
        {
            // Order is the zero-based position, and every column starts unchecked. For example,
            // "A260", "A260/A280" and "Ext. Coeff." get the orders 0, 1 and 2.
            return names.Select((n, i) => new DynamicColumn { ColumnName = n, Order = i }).ToList();
        }
    }
}
