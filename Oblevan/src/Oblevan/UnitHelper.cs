/*
 * Maps unit names to Unit values, and Unit values to display suffixes. GetShorthand indexes
 * shorthands by the enum's integer value, so the array order must match the Unit declaration
 * order. GetUnit's lookup is exact and case-sensitive, so "millimeter" logs "Invalid unit name"
 * and returns Unit.None.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Oblevan
{
    public static class UnitHelper
    {
        private static readonly string[] shorthands = { "", " ml", " mm²", " mm³", " mm", "°", " HU"};

        private static readonly Dictionary<string, Unit> units = new Dictionary<string, Unit>()
        {
            { "NONE", Unit.None },
            { "MILLILITER", Unit.Milliliter },
            { "SQUAREMILLIMETER", Unit.SquareMillimeter },
            { "CUBICMILLIMETER", Unit.CubicMillimeter },
            { "MILLIMETER", Unit.Millimeter },
            { "DEGREES", Unit.Degrees },
            { "HOUNDSFIELDUNITS", Unit.HoundsfieldUnits }
        };
        public static string GetShorthand(this Unit unit)
        {
            return shorthands[(int)unit];
        }
        public static Unit GetUnit(string name)
        {
            if (units.ContainsKey(name)) return units[name];
            Debug.Log("Invalid unit name");
            return Unit.None;
        }
    }
}
