using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Compare.Core.Models;

/// <summary>
/// A ColumnRuleType represents a class of rules applied to the comparison of a column in a comparison result set
///
/// These are all the possible rules that can be applied. Each rule can define N parameters that must be supplied
/// with the rule in its configuration to apply it.
/// </summary>
[JsonConverter(typeof(ColumnRuleTypeJsonConverter))]
public class ColumnRuleType
{
    /// <summary>
    /// Lazily filled and not locked, so concurrent first calls may each build a list; the lists
    /// hold the same static instances.
    /// </summary>
    private static List<ColumnRuleType>? cachedList = null;

    public string Name { get; }
    public string Desc { get; }
    public string FormattedDesc { get; }
    public bool SupportsRationale { get; }
    public AfRuleTypeParameter[] Parameters { get; }

    private ColumnRuleType(string name, string desc, string formattedDesc, bool supportsRationale, params AfRuleTypeParameter[] parameters)
    {
        Name = name;
        Desc = desc;
        FormattedDesc = formattedDesc;
        SupportsRationale = supportsRationale;
        Parameters = parameters;
    }

    /// <summary>
    /// The parameters are passed to string.Format as objects, so a placeholder index beyond the
    /// supplied count throws FormatException. For example, ToleranceOtherColumn needs two values:
    /// column name first, then tolerance.
    /// </summary>
    internal string GetRuleDesc(List<string>? parameters)
    {
        if (parameters == null)
        {
            // With null parameters, any template containing {0} throws FormatException; only
            // parameterless rules can take this path.
            return string.Format(FormattedDesc);
        }
        
        object[] paramArray = new object[parameters.Count];

        for (int i = 0; i < paramArray.Length; i++)
        {
            paramArray[i] = parameters[i];
        }

        return string.Format(FormattedDesc, paramArray);
    }

    public override string ToString()
    {
        return (Name);
    }

    /// <summary>
    /// The names double as the JSON form and are matched exactly (ordinal, case-sensitive) in
    /// GetForName, so renaming one breaks saved configuration.
    /// </summary>
    public static readonly ColumnRuleType PrimaryKey = new(
        name: "Primary Key",
        desc: "Used to match rows in result sets",
        formattedDesc: "Primary key, used to match result sets",
        supportsRationale: false);

    public static readonly ColumnRuleType Ignore = new(
        name: "Ignore",
        desc: "Ignored from the result set and not displayed",
        formattedDesc: "Ignored in the result sets and not displayed",
        supportsRationale: false);

    public static readonly ColumnRuleType NormalCompare = new(
        name: "Normal Compare",
        desc: "Should be equal across all servers",
        formattedDesc: "Should be equal across all servers",
        supportsRationale: true);

    public static readonly ColumnRuleType NoCompare = new(
        name: "No Compare",
        desc: "Displayed in results, but not compared between servers",
        formattedDesc: "Displayed in results, but not compared or checked",
        supportsRationale: true);

    public static readonly ColumnRuleType Unique = new(
        name: "Unique",
        desc: "Should be unique amongst servers",
        formattedDesc: "Should be a unique value across all servers",
        supportsRationale: true);

    public static readonly ColumnRuleType PercentageCompare = new(
        name: "Percentage Compare",
        desc: "Should be near the same value across all servers",
        formattedDesc: "Should be within {0}% of the selected server",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Tolerance", units: "%", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType EqualsValue = new(
        name: "Equals X",
        desc: "Should be equal to a set value",
        formattedDesc: "Should be equal to {0}",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Value", units: "", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType GreaterThanValue = new(
        name: "Greater Than X",
        desc: "Should be greater than a set value",
        formattedDesc: "Should be greater than {0}",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Value", units: "", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType LessThanValue = new(
        name: "Less Than X",
        desc: "Should be less than a set value",
        formattedDesc: "Should be less than {0}",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Value", units: "", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType BetweenValue = new(
        name: "Between X and Y",
        desc: "Should be in a range",
        formattedDesc: "Should be between {0} and {1}",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Value From", units: "", Type.GetType("System.Double")!),
        new AfRuleTypeParameter(desc: "Value To", units: "", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType NotEqualsValue = new(
        name: "Not Equals X",
        desc: "Should not be equal to a set value",
        formattedDesc: "Should not be {0}",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Value", units: "", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType NotBetweenValue = new(
        name: "Not between X and Y",
        desc: "Should be outside a range",
        formattedDesc: "Should not be between {0} and {1}",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Value From", units: "", Type.GetType("System.Double")!),
        new AfRuleTypeParameter(desc: "Value To", units: "", Type.GetType("System.Double")!));

    public static readonly ColumnRuleType EqualsOtherColumn = new(
        name: "Equals Column",
        desc: "Should be equal to another column in the result set",
        formattedDesc: "Should be equal to column '{0}'",
        supportsRationale: true, 
        new AfRuleTypeParameter(desc: "Other Column", units: "", Type.GetType("System.String")!));

    public static readonly ColumnRuleType ToleranceOtherColumn = new(
        name: "Within % of Column",
        desc: "Should be within a tolerance of another column in the result set",
        formattedDesc: "Should be within {1}% of column '{0}'",
        supportsRationale: true,
        new AfRuleTypeParameter(desc: "Other Column", units: "", Type.GetType("System.String")!),
        new AfRuleTypeParameter(desc: "Tolerance", units: "%", Type.GetType("System.Double")!));

    /// <summary>
    /// The list's order is the order in which the rules are offered; callers get the shared cached
    /// list, so changing it changes it for everyone.
    /// </summary>
    public static List<ColumnRuleType> GetList()
    {
        if (cachedList == null)
        {
            cachedList = [
                PrimaryKey,
                Ignore,

                NoCompare,
                NormalCompare,
                PercentageCompare,
                Unique,

                EqualsValue,
                GreaterThanValue,
                LessThanValue,
                BetweenValue,

                NotEqualsValue,
                NotBetweenValue,

                EqualsOtherColumn,
                ToleranceOtherColumn
            ];
        }
        return cachedList;
    }

    public static ColumnRuleType? GetForName(string? val)
    {
        if (val == null)
        {
            return null;
        }
        foreach (var item in GetList())
        {
            // Ordinal comparison, so a name that differs only in case gives null.
            if (item.Name.Equals(val, StringComparison.Ordinal))
            {
                return item;
            }
        }
        return null;
    }
}

/// <summary>
/// A rule for a column type defines a single parameter that must be entered by a user in the config of a comparison
/// </summary>
public class AfRuleTypeParameter
{
    /// <summary>
    /// Description of the parameter that must be entered. e.g "Seek Ratio"
    /// </summary>
    public string Desc { get; }
    
    /// <summary>
    /// Units that the parameter accepts, if applicable.
    /// 
    /// e.g "%" for a percentage tolerance
    /// </summary>
    public string Units { get; }
    
    /// <summary>
    /// Type of value (typically either a string or double) that is accepted as a param to a rule
    /// </summary>
    public Type Cls { get; }

    /// <summary>
    /// Constructor to define an acceptable parameter to a rule type for the comparison tool
    /// </summary>
    /// <param name="desc">Description of the parameter that must be entered. e.g "Seek Ratio"</param>
    /// <param name="units">Units that the parameter accepts, if applicable. e.g "%" for a percentage tolerance</param>
    /// <param name="cls">Type of value (typically either a string or double) that is accepted as a param to a rule</param>
    public AfRuleTypeParameter(string desc, string units, Type cls)
    {
        Desc = desc;
        Units = units;
        Cls = cls;
    }
}

/// <summary>
/// JSON converter for ColumnRuleType serialization.
/// </summary>
public class ColumnRuleTypeJsonConverter : JsonConverter<ColumnRuleType>
{
    public override ColumnRuleType? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Unknown names and JSON null both give null instead of throwing, so an unrecognised rule
        // loads as a missing rule.
        var name = reader.GetString();
        return ColumnRuleType.GetForName(name);
    }

    public override void Write(
        Utf8JsonWriter writer,
        ColumnRuleType value,
        JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Name);
    }
}
