using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;

namespace TalraVan.Models
{
    [DataContract]
    [KnownType(typeof(ExportFormValueConition))]
    [KnownType(typeof(ExportHeaderCondition))]
    [KnownType(typeof(ExportConditionAnd))]
    [KnownType(typeof(ExportConditionOr))]
    [KnownType(typeof(ExportConditionTrue))]
    [KnownType(typeof(ExportConditionFalse))]
    [XmlInclude(typeof(ExportFormValueConition))]
    [XmlInclude(typeof(ExportHeaderCondition))]
    [XmlInclude(typeof(ExportConditionAnd))]
    [XmlInclude(typeof(ExportConditionOr))]
    [XmlInclude(typeof(ExportConditionTrue))]
    [XmlInclude(typeof(ExportConditionFalse))]
    public abstract class ExportRuleCondition : ICloneable
    {
        /// <summary>
        /// Condition tree evaluated per exported item against its header and its form values keyed
        /// by field id.
        /// </summary>
        public abstract bool Check(string header, Dictionary<int, string> formValues);

        public abstract object Clone();
    }

    public class ExportConditionTrue : ExportRuleCondition
    {
        public override bool Check(string header, Dictionary<int, string> formValues)
        {
            return true;
        }

        public override object Clone()
        {
            return MemberwiseClone();
        }
    }

    public class ExportConditionFalse : ExportRuleCondition
    {
        public override bool Check(string header, Dictionary<int, string> formValues)
        {
            return false;
        }

        public override object Clone()
        {
            return MemberwiseClone();
        }
    }

    [Serializable]
    [DataContract]
    public class ExportFormValueConition : ExportRuleCondition
    {
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleRelator Relator { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string LorlerexFieldName { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public int? LorlerexFieldId { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Value { get; set; }

        /// <summary>
        /// Only LorlerexFieldId is used; LorlerexFieldName is ignored, and a null id throws
        /// InvalidOperationException.
        /// </summary>
        public override bool Check(string header, Dictionary<int, string> formValues)
        {
            switch (Relator)
            {
                case ExportRuleRelator.Equals:
                    // Ordinal, case-sensitive comparison; a field missing from formValues is never
                    // equal.
                    return formValues.ContainsKey(LorlerexFieldId.Value) && string.Equals(formValues[LorlerexFieldId.Value], Value);
                case ExportRuleRelator.EqualsLower:
                    return formValues.ContainsKey(LorlerexFieldId.Value) && string.Equals(formValues[LorlerexFieldId.Value], Value, StringComparison.CurrentCultureIgnoreCase);
                case ExportRuleRelator.NotNull:
                    // Whitespace-only values count as empty.
                    return formValues.ContainsKey(LorlerexFieldId.Value) && !string.IsNullOrWhiteSpace(formValues[LorlerexFieldId.Value]);
                case ExportRuleRelator.Null:
                    // A field absent from formValues counts as Null, so Null and NotNull always
                    // give opposite results.
                    return !formValues.ContainsKey(LorlerexFieldId.Value) || string.IsNullOrWhiteSpace(formValues[LorlerexFieldId.Value]);
                default:
                    // Any relator value outside the four handled ones throws during Check.
                    throw new ArgumentOutOfRangeException(nameof(Relator), Relator, null);
            }
        }

        public override object Clone()
        {
            return MemberwiseClone();
        }
    }

    [Serializable]
    [DataContract]
    public class ExportHeaderCondition : ExportRuleCondition
    {
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleRelator Relator { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string HeaderName { get; set; }

        public override object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Check(string header, Dictionary<int, string> formValues)
        {
            switch (Relator)
            {
                case ExportRuleRelator.Equals:
                    // Exact ordinal match; a null header equals only a null HeaderName.
                    return header == HeaderName;
                case ExportRuleRelator.EqualsLower:
                    // Uses the current culture, so the result can differ between machines.
                    return string.Equals(header, HeaderName, StringComparison.CurrentCultureIgnoreCase);
                case ExportRuleRelator.NotNull:
                    return !string.IsNullOrWhiteSpace(header);
                case ExportRuleRelator.Null:
                    return string.IsNullOrWhiteSpace(header);
                default:
                    throw new ArgumentOutOfRangeException(nameof(Relator), Relator, null);
            }
        }
    }

    /// <summary>
    /// Both children must be set; a null child throws in Check and Clone. Check short-circuits, so
    /// ConditionTwo is not evaluated when ConditionOne is false.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ExportConditionAnd : ExportRuleCondition
    {
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleCondition ConditionOne { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleCondition ConditionTwo { get; set; }
        public override bool Check(string header, Dictionary<int, string> formValues)
        {
            return ConditionOne.Check(header, formValues) && ConditionTwo.Check(header, formValues);
        }

        public override object Clone()
        {
            // Clones children recursively so a copy can be edited without changing the original
            // tree.
            var condition = (ExportConditionAnd)MemberwiseClone();
            condition.ConditionOne = (ExportRuleCondition)ConditionOne.Clone();
            condition.ConditionTwo = (ExportRuleCondition)ConditionTwo.Clone();
            return condition;
        }
    }

    [Serializable]
    [DataContract]
    public class ExportConditionOr : ExportRuleCondition
    {
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleCondition ConditionOne { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleCondition ConditionTwo { get; set; }
        /// <summary>
        /// Short-circuits: ConditionTwo is evaluated only when ConditionOne is false.
        /// </summary>
        public override bool Check(string header, Dictionary<int, string> formValues)
        {
            return ConditionOne.Check(header, formValues) || ConditionTwo.Check(header, formValues);
        }

        public override object Clone()
        {
            var condition = (ExportConditionOr)MemberwiseClone();
            condition.ConditionOne = (ExportRuleCondition)ConditionOne.Clone();
            condition.ConditionTwo = (ExportRuleCondition)ConditionTwo.Clone();
            return condition;
        }
    }

    [Serializable]
    [DataContract]
    public class ExportRule : RuleBase
    {
        /// <summary>
        /// Defaults to true through the constructor; serializers that skip constructors leave it
        /// false unless the member is present.
        /// </summary>
        private bool _breakOnHit;
        public ExportRule()
        {
            _breakOnHit = true;
        }

        /// <summary>
        /// True if the rules should stop processing after processing the first commons header name found.
        /// Not applicable when <see cref="TableFooter"/> is specified <para/> 
        /// True (default) — uses only the first matching <see cref="ColumnMap"/> for any given column name.<para/>
        /// False — uses every matching column map. You can use this to send one CSV header to several fields. Supports some lorlerex field types only
        /// </summary>
        [DataMember]
        public bool BreakOnHit
        {
            // The getter reports false whenever TableFooter is set, whatever value was stored.
            get => _breakOnHit && TableFooter == null;
            set => _breakOnHit = value;
        }

        /// <summary>
        /// The file contents would be parsed as table, each row would represent lorlerex task
        ///<para/> Footer — separate columns header names by semicolon divides cells
        ///<para/> Rows — is multiline value, would be parsed as separate tasks, like table inside table
        ///<para/> Lines, without value after divider, would not be extracted from file
        ///<para/> If file is not excel xlsx, you should also set ImportRule.Delimiter to same value as you set here
        ///<para/> Example: 
        /// <code>
        /// Revel statement;1611
        /// Store;Description;Employee;Department;Amount;;\n
        /// blabla;Cash;Bonus;20;;;\n
        /// blabla;DebitroyHayr;employee;20;;;\n
        /// Total:;;;;1000.20;;
        /// </code>
        /// TableFooter should be 'Store;Description;Employee;Department;Amount;'
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string TableFooter { get; set; }

        /// <summary>
        /// The condition that determines whether these rules apply
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public ExportRuleCondition Condition { get; set; }
    }
}
