using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Категория базового объекта
	/// </summary>
	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum ApplicationDefinitionPart
	{
		/// <summary>
		/// Values step by ten up to Final at 100, leaving room for new parts between existing ones
		/// without renumbering.
		/// </summary>
		[EnumMember]
		Empty = 0,
		[EnumMember]
		DataSources = 10,
		[EnumMember]
		SystemObjects = 20,
		[EnumMember]
		Objects = 30,
		[EnumMember]
		Final = 100
	}

	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum ChartSubType
	{
		[EnumMember]
		Default = 0,
		[EnumMember]
		Stacked = 1,
		[EnumMember]
		PercentageStacked = 2
	}

	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum ChartType
	{
		[EnumMember]
		Line = 0,
		[EnumMember]
		Area = 1,
		[EnumMember]
		Column = 2,
		[EnumMember]
		Bar = 3
	}

	/// <summary>
	/// Причина ошибки срабатывания валидатора
	/// </summary>
	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum AssertionErrorType
	{
		/// <summary>
		/// None is 0, so a default value means no error; the rest run from 1 to 13 without gaps.
		/// </summary>
		[EnumMember]
		None = 0,
		[EnumMember]
		NoDatabase = 1,
		[EnumMember]
		NotSynchronized = 2,
		[EnumMember]
		NotFound = 3,
		[EnumMember]
		Conflict = 4,
		[EnumMember]
		ServerNotFound = 5,
		[EnumMember]
		NewWorkerVersionRequired = 6,
		[EnumMember]
		NewClientVersionRequired = 7,
		[EnumMember]
		RefreshRequired = 8,
		[EnumMember]
		DeleteConfirmationRequired = 9,
		[EnumMember]
		CancelledByUser = 10,
		[EnumMember]
		MissingData = 11,
		[EnumMember]
		CreateConfirmationRequired = 12,
		[EnumMember]
		InvalidBridge = 13
	}

	/// <summary>
	/// Типы почтовых серверов
	/// </summary>
	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum EmailServerType
	{
		/// <summary>
		/// Numbered by order, Smtp 0 to SmsApi 3; the data contract carries member names, while
		/// numeric casts follow this order.
		/// </summary>
		[EnumMember]
		Smtp,
		[EnumMember]
		Pop3,
		[EnumMember]
		Imap,
		[EnumMember]
		SmsApi
	}

	/// <summary>
	/// Варианты источников данных для заполнения начальных значений
	/// в DataItem объектах базовых структур данных (витрин, лент, повторителей)
	/// </summary>
	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum DefaultValueSource
	{
		/// <summary>
		/// Only None is fixed at 0; the rest follow by order, DataSource 1 through Sequence 4.
		/// </summary>
		[EnumMember]
		None = 0,
		[EnumMember]
		DataSource,
		[EnumMember]
		Constant,
		[EnumMember]
		Function,
		[EnumMember]
		Sequence
	}

	/// <summary>
	/// Шлюзы доступа к внешним услугам документирования
	/// </summary>
	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum DocumentGateway
	{
		/// <summary>
		/// Numbered by order from Sla 0 to CezReceptaAnulowanie 6, so new gateways go at the end.
		/// </summary>
		[EnumMember]
		Sla,
		[EnumMember]
		Shoplo,
		[EnumMember]
		Synevo,
        [EnumMember]
        CezRecepta,
        [EnumMember]
        CezSkierowanie,
        [EnumMember]
        ZusZla,
        [EnumMember]
        CezReceptaAnulowanie,
        /// <summary>
        /// A gateway the configuration itself describes (query, address, credentials).
        /// </summary>
        [EnumMember]
        Custom,
        // Documents made from a data item, as text or PDF; the designer's document editor names them.
        [EnumMember]
        DataItem,
        [EnumMember]
        DataItemPdf,
    }

	/// <summary>
	/// Режим отображения структуры иерархии
	/// </summary>
	/// <metadata>
	/// ns=Model
	/// col=Model.Enums
	/// </metadata>
	[DataContract]
	public enum DrillDownMode
	{
		[EnumMember]
		Flattened = 0,
		[EnumMember]
		Expandable = 1,
		[EnumMember]
		ExpandableWithCheck = 2
	}

    /// <metadata>
    /// ns=Model
    /// col=Model.Enums
    /// </metadata>
    public enum DataItemSelectionMode
    {
        None,
        Single,
        Multiple
    }
}
