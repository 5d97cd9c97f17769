/*
 * Converts ingredient quantities between units using tables from the embedded conversions.json
 * resource, loaded once per instance. The "convertible" groups say which units belong together.
 * The "conversions" entries give per-unit integer ratios with a multiply or divide operation, and
 * the "thresholds" say when a quantity is large enough to switch to another unit. ScaleUnit checks
 * a threshold and then calls ConvertUnit for the arithmetic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Resources;
using Fractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Paprika.Ingredients
{
    public class UnitConverter
    {
        private List<Dictionary<string, object>> thresholds;
        private List<List<string>> convertible;
        private List<Dictionary<string, object>> conversions;

        /// <summary>
        /// Reads the whole resource up front, so each of the three keys must be present in the
        /// JSON.
        /// </summary>
        public UnitConverter()
        {
            StreamResourceInfo resource = Application.GetResourceStream(new Uri("pack://application:,,,/Paprika;component/Resources/Ingredients/conversions.json"));
            using (StreamReader file = new StreamReader(resource.Stream))
            {
                using (JsonReader reader = new JsonTextReader(file))
                {
                    var conversionInfo = JObject.Load(reader);
                    thresholds = conversionInfo["thresholds"].ToObject<List<Dictionary<string, object>>>();
                    convertible = conversionInfo["convertible"].ToObject<List<List<string>>>();
                    conversions = conversionInfo["conversions"].ToObject<List<Dictionary<string, object>>>();
                }
            }
        }

        /// <summary>
        /// Two units count as convertible only if a single group lists both names; the comparison
        /// is exact and case-sensitive.
        /// </summary>
        public bool UnitsAreConvertible(string fromUnit, string toUnit)
        {
            foreach (var conversion in convertible)
            {
                if (conversion.Contains(fromUnit) && conversion.Contains(toUnit))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the fromUnit entry, then its ratio to toUnit; a ratio value of 3 with operation
        /// "*" turns 2 into 6. Without a matching pair or a known operation, the quantity and
        /// fromUnit come back unchanged.
        /// </summary>
        public Fraction ConvertUnit(Fraction quantity, string fromUnit, string toUnit, out string newUnitName)
        {
            foreach (var conversion in conversions)
            {
                var unit = (string)conversion["unit"];
                if (unit.Equals(fromUnit))
                {
                    // Nested arrays stay JArray inside the object-typed dictionary, so they are
                    // converted here on every call.
                    var ratios = ((JArray)conversion["ratios"]).ToObject<List<Dictionary<string, object>>>();

                    foreach (var ratio in ratios)
                    {
                        var nextUnit = (string)ratio["to_unit"];
                        if (nextUnit.Equals(toUnit))
                        {
                            // Json.NET stores integers as Int64 in object values, hence the double
                            // cast; ratios must be whole numbers.
                            var intValue = (int)(Int64)ratio["value"];
                            var ratioValue = new Fraction(intValue);
                            var operation = (string)ratio["operation"];

                            if (operation.Equals("*"))
                            {
                                newUnitName = toUnit;
                                return quantity.Multiply(ratioValue);
                            }
                            else if (operation.Equals("/"))
                            {
                                newUnitName = toUnit;
                                return quantity.Divide(ratioValue);
                            }
                        }
                    }
                }
            }

            // no conversion
            newUnitName = fromUnit;
            return quantity;
        }

        /// <summary>
        /// Uses the first threshold entry for the unit and converts only when the quantity is
        /// strictly above it: with a threshold of 3, a quantity of 4 converts and 3 stays.
        /// </summary>
        public Fraction ScaleUnit(Fraction quantity, string unit, out string newUnitName)
        {
            string convertTo = null;
            int? quantityThreshold = null;

            foreach (var threshold in thresholds)
            {
                var thresholdUnit = (string)threshold["unit"];
                if (unit.Equals(thresholdUnit))
                {
                    convertTo = (string)threshold["convert_to"];
                    quantityThreshold = (int)(Int64)threshold["quantity"];
                    break;
                }
            }

            if (convertTo != null && quantityThreshold != null && quantity.ToDouble() > Convert.ToDouble(quantityThreshold))
            {
                return ConvertUnit(quantity, unit, convertTo, out newUnitName);
            }

            // no conversion
            newUnitName = unit;
            return quantity;
        }
    }
}
