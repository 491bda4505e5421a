using System.Data;
using System.Data.Common;

namespace Evdanex.AppStudio.Data
{
    /// <summary>
    /// A parameter without a name binds to the next nameless '?' placeholder of the command text,
    /// in the order the parameters were added; a named one binds to its name.
    /// </summary>
    public class SQLiteParameter : DbParameter
    {
        private DbType? _dbType;

        public SQLiteParameter()
        {
        }

        public SQLiteParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// Unless set, the provider picks the storage type from the value.
        /// </summary>
        public override DbType DbType {
            get => _dbType ?? DbType.Object;
            set => _dbType = value;
        }

        internal bool HasDbType => _dbType.HasValue;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; } = true;

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            _dbType = null;
        }
    }
}
