/*
 * Defines the names of item types, properties and attributes for configuration expressions and BOM
 * configurations as string constants. Type names start with 'TS_' and property names with its
 * lower-case form 'ts_'. Range properties add '_from' or '_to', so PRangeFrom is 'ts_range_from'
 * and PSerialNbTo is 'ts_serial_nb_to'. The nested classes hold classification labels and logical
 * operator names.
 */
namespace EvleRio.BomConfig
{
    internal class Identifiers
    {
        // general
        const string TPrefix = "TS_";

        /// <summary>
        /// Suffixes appended to a base property name for the two ends of a range and for the serial
        /// property.
        /// </summary>
        const string APostfixFrom = "_from";
        const string APostfixTo = "_to";
        const string APostfixNb = "_nb";

        //Attributes
        public const string ALevels = "levels";

        public const string ALeftToRight = "leftToRight";

        //Types
        public const string TConfigurationExpression = TPrefix + "ConfigurationExpression";
        public const string TBOMConfiguration = TPrefix + "BOMConfiguration";
        public const string TConfExprBomConfig = TPrefix + "ConfExprBOMConfig";
        public const string TPVOption = TPrefix + "PVOption";
        public const string TProductVariant = TPrefix + "ProductVariant";
        public const string TSubexpression = TPrefix + "Subexpression";
        const string Milestone = "Milestone";
        const string Lot = "Lot";
        const string Date = "Date";
        const string Range = "Range";
        const string Option = "Option";
        const string Serial = "Serial";
        const string Number = "Number";
        const string Rank = "Rank";
        public const string TLot = TPrefix + Lot;
        public const string TMilestone = TPrefix + Milestone;

        /// <summary>
        /// ToLower is a method call and cannot appear in a const, so this name and every name built
        /// from it are static readonly and computed when the class is first used. For 'TS_' and the
        /// words used here the results are 'ts_' and plain lower-case words.
        /// </summary>
        private static readonly string APrefix = TPrefix.ToLower();
        public static readonly string AFilter = APrefix + "filter";
        public static readonly string PName = APrefix + "name";
        public static readonly string TOption = TPrefix + Option;
        public static readonly string PConfigurationExpression = APrefix + "configuration_expression";

        public static readonly string AConfigurationExpressionId = APrefix + "configuration_expression_id";
        public static readonly string AOperation = APrefix + "operation";
        public static readonly string PLot = APrefix + Lot.ToLower();
        public static readonly string PDate = APrefix + Date.ToLower();
        public static readonly string PMilestone = APrefix + Milestone.ToLower();

        /// <summary>
        /// PRange is private and only builds the _from and _to pair, such as 'ts_range_from'.
        /// </summary>
        private static readonly string PRange = APrefix + Range.ToLower();
        public static readonly string PRangeFrom = PRange + APostfixFrom;
        public static readonly string PRangeTo = PRange + APostfixTo;
        public static readonly string PRank = APrefix + Rank.ToLower();
        public static readonly string PRankFrom = PRank + APostfixFrom;
        public static readonly string PRankTo = PRank + APostfixTo;
        public static readonly string PDateFrom = PDate + APostfixFrom;
        public static readonly string PDateTo = PDate + APostfixTo;
        public static readonly string PMilestoneFrom = PMilestone + APostfixFrom;
        public static readonly string PMilestoneTo = PMilestone + APostfixTo;
        /// <summary>
        /// Gives 'ts_serial_nb', from which 'ts_serial_nb_from' and 'ts_serial_nb_to' are built.
        /// </summary>
        public static readonly string PSerialNb = APrefix + Serial.ToLower() + APostfixNb;
        public static readonly string PSerialNbFrom = PSerialNb + APostfixFrom;
        public static readonly string PSerialNbTo = PSerialNb + APostfixTo;
        public static readonly string POption = APrefix + Option.ToLower();
        public static readonly string PSize = APrefix + "size";

        /// <summary>
        /// Represents the type of data that is provided in the client during formatting
        /// </summary>
        public static class Classification
        {
            public const string DateInterval = "Date Interval";
            public const string Lot = "Lot";
            public const string Option = "Option";
            /// <summary>
            /// AClassification holds the lower-case name 'classification'. The other members are
            /// labels whose spaces and capitals are part of the value.
            /// </summary>
            public static readonly string AClassification = "classification";
            public static readonly string SerialRange = "Serial Range";
            public static readonly string MilestoneRange = "Milestone Range";
            public static readonly string SerialMilestone = "Serial Number Milestone";
            public static readonly string DateMilestone = "Date Milestone";
            public static readonly string RankRange = "Rank Range";
        }

        /// <summary>
        /// Represents logical operations
        /// </summary>
        public static class Logic
        {
            /// <summary>
            /// Upper-case operator names, with NOP alongside NOT, AND and OR; text compared against
            /// them must match this case exactly.
            /// </summary>
            public const string NOP = "NOP";
            public const string NOT = "NOT";
            public const string AND = "AND";
            public const string OR = "OR";
        }
    }
}
