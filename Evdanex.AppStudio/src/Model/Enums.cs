using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Enum dla typu filtra.
    /// </summary>
    [DataContract]
    public enum FilterConditionOperator
    {
        /// <summary>
        /// Prawda.
        /// </summary>
        [EnumMember]
        True,
        /// <summary>
        /// Fałsz.
        /// </summary>
        [EnumMember]
        False,
        /// <summary>
        /// Równe.
        /// </summary>
        [EnumMember]
        Equal,
        /// <summary>
        /// Nierówne.
        /// </summary>
        [EnumMember]
        NotEqual,
        /// <summary>
        /// Większe od.
        /// </summary>
        [EnumMember]
        GreaterThan,
        /// <summary>
        /// Mniejsze od.
        /// </summary>
        [EnumMember]
        LessThan,
        /// <summary>
        /// Większe lub równe.
        /// </summary>
        [EnumMember]
        GreaterEqual,
        /// <summary>
        /// Mniejsze lub równe.
        /// </summary>
        [EnumMember]
        LessEqual,
        /// <summary>
        /// Like (= ... REPLACE ('%', 'escape_char'))
        /// </summary>
        [EnumMember]
        Like,
        /// <summary>
        /// Not Like (!= ... REPLACE ('%', 'escape_char'))
        /// </summary>
        [EnumMember]
        NotLike,
        /// <summary>
        /// In (= ...)
        /// </summary>
        [EnumMember]
        In,
        /// <summary>
        /// Not In (!= ...)
        /// </summary>
        [EnumMember]
        NotIn,
        /// <summary>
        /// Between (>= ... and <= ...)
        /// </summary>
        [EnumMember]
        Between,
        /// <summary>
        /// Not between (< ... or > ...)
        /// </summary>
        [EnumMember]
        NotBetween,
        /// <summary>
        /// Is NULl
        /// </summary>
        [EnumMember]
        Null,
        /// <summary>
        /// Is not null
        /// </summary>
        [EnumMember]
        NotNull,
        /// <summary>
        /// wczoraj 00:00:00.000
        /// </summary>
        [EnumMember]
        Yesterday,
        /// <summary>
        /// Dzisiaj 00:00:00.000
        /// </summary>
        [EnumMember]
        Today,
        /// <summary>
        /// Jutro 00:00:00.000
        /// </summary>
        [EnumMember]
        Tomorrow,
        /// <summary>
        /// > today-7 and < today 00:00:00.000
        /// </summary>
        [EnumMember]
        Last7Days,
        /// <summary>
        /// >= today and < today+7 00:00:00.000
        /// </summary>
        [EnumMember]
        Next7Days,
        /// <summary>
        /// Last week: poniedziałek 00:00:00.000 - niedziela 23:59:59.999
        /// </summary>
        [EnumMember]
        LastWeek,
        /// <summary>
        /// Current week X: poniedziałek 00:00:00.000 - niedziela 23:59:59.999 
        /// </summary>
        [EnumMember]
        ThisWeek,
        /// <summary>
        /// Next week: poniedziałek 00:00:00.000 - niedziela 23:59:59.999
        /// </summary>
        [EnumMember]
        NextWeek,
        /// <summary>
        /// Last month: -1 d. 0:00:00.000 - last month last day 23.59:59.999  -> DateTime.Today.AddMonths(-1);
        /// </summary>
        [EnumMember]
        LastMonth,
        /// <summary>
        /// First day of current month 00:00:00.000 - last day of current month 23:59:59.999
        /// </summary>
        [EnumMember]
        ThisMonth,
        /// <summary>
        /// Next month: first day of next month 00:00:00.000 - last day of next month 23.59:59.999 -> DateTime.Today.AddMonths(1);
        /// </summary>
        [EnumMember]
        NextMonth,
        /// <summary>
        /// On
        /// </summary>
        [EnumMember]
        On,
        /// <summary>
        /// OnOrBefore
        /// </summary>
        [EnumMember]
        OnOrBefore,
        /// <summary>
        /// OnOrAfter
        /// </summary>
        [EnumMember]
        OnOrAfter,
        /// <summary>
        /// Last year
        /// </summary>
        [EnumMember]
        LastYear,
        /// <summary>
        /// This year
        /// </summary>
        [EnumMember]
        ThisYear,
        /// <summary>
        /// Next year
        /// </summary>
        [EnumMember]
        NextYear,
        /// <summary>
        /// LastXHours
        /// </summary>
        [EnumMember]
        LastXHours,
        /// <summary>
        /// NextXHours
        /// </summary>
        [EnumMember]
        NextXHours,
        /// <summary>
        /// LastXDays
        /// </summary>
        [EnumMember]
        LastXDays,
        /// <summary>
        /// NextXDays
        /// </summary>
        [EnumMember]
        NextXDays,
        /// <summary>
        /// LastXWeeks
        /// </summary>
        [EnumMember]
        LastXWeeks,
        /// <summary>
        /// NextXWeeks
        /// </summary>
        [EnumMember]
        NextXWeeks,
        /// <summary>
        /// LastXMonths
        /// </summary>
        [EnumMember]
        LastXMonths,
        /// <summary>
        /// NextXMonths
        /// </summary>
        [EnumMember]
        NextXMonths,
        /// <summary>
        /// LastXYears
        /// </summary>
        [EnumMember]
        LastXYears,
        /// <summary>
        /// NextXYears
        /// </summary>
        [EnumMember]
        NextXYears,
        /// <summary>
        /// EqualUserId
        /// </summary>
        [EnumMember]
        EqualUserId,
        /// <summary>
        /// NotEqualUserId
        /// </summary>
        [EnumMember]
        NotEqualUserId,
        /// <summary>
        /// EqualBusinessId
        /// </summary>
        [EnumMember]
        EqualBusinessId,
        /// <summary>
        /// NotEqualBusinessId
        /// </summary>
        [EnumMember]
        NotEqualBusinessId,
        /// <summary>
        /// EqualUserLanguage
        /// </summary>
        [EnumMember]
        EqualUserLanguage,
        /// <summary>
        /// OlderThanXMonths
        /// </summary>
        [EnumMember]
        OlderThanXMonths,
        /// <summary>
        /// EnumMember without a Value makes DataContractSerializer write the member name, so
        /// renaming a member breaks data already serialized. Values are implicit and follow the
        /// order of members (True is 0, Equal is 2), so new members belong at the end; inserting
        /// one earlier would shift the number of every later member wherever the number is stored.
        /// </summary>
        [EnumMember]
        InFiscalPeriod,
        [EnumMember]
        InFiscalPeriodAndYear,
        [EnumMember]
        InFiscalYear,
        [EnumMember]
        InOrAfterFiscalPeriodAndYear,
        [EnumMember]
        InOrBeforeFiscalPeriodAndYear,
        [EnumMember]
        LastFiscalPeriod,
        [EnumMember]
        LastFiscalYear,
        [EnumMember]
        LastXFiscalPeriods,
        [EnumMember]
        LastXFiscalYears,
        [EnumMember]
        NextFiscalPeriod,
        [EnumMember]
        NextFiscalYear,
        [EnumMember]
        NextXFiscalPeriods,
        [EnumMember]
        NextXFiscalYears,
        [EnumMember]
        ThisFiscalPeriod,
        [EnumMember]
        ThisFiscalYear,
        [EnumMember]
        BeginsWith,
        [EnumMember]
        DoesNotBeginWith,
        [EnumMember]
        DoesNotEndWith,
        [EnumMember]
        EndsWith,
        /// <summary>
        /// Contains also exists in FilterSelfConditionOperator with a different number, so convert
        /// between the two enums by name, not by casting.
        /// </summary>
        [EnumMember]
        Contains,
        [EnumMember]
        DoesNotContain,
        [EnumMember]
        BeforeNow,
        [EnumMember]
        AfterNow,
        [EnumMember]
        OlderThanXHours,
        [EnumMember]
        OlderThanXDays,
        [EnumMember]
        OlderThanXWeeks,
        [EnumMember]
        OlderThanXYears,
        [EnumMember]
        LastXDaysNoYear,
        [EnumMember]
        NextXDaysNoYear,
        [EnumMember]
        EqualUserExternalId,
        [EnumMember]
        NotEqualUserExternalId,
        [EnumMember]
        XDay,
        [EnumMember]
        XWeek,
        [EnumMember]
        XMonth,
        [EnumMember]
        XYear,
        [EnumMember]
        InUserRoleId,
        [EnumMember]
        NotInUserRoleId,
        [EnumMember]
        EqualDeviceId,
        [EnumMember]
        NotEqualDeviceId,
        /// <summary>
        /// The enum has no [Flags] attribute, so each value is one operator, not a set of bits to
        /// combine.
        /// </summary>
        [EnumMember]
        TimeOfDayBeforeNow,
        [EnumMember]
        TimeOfDayAfterNow,
    }
    /// <summary>
    /// Enum dla typu pola filtru przez pole.
    /// </summary>
    [DataContract]
    public enum FilterSelfConditionOperator
    {
        /// <summary>
        /// Równe.
        /// </summary>
        [EnumMember]
        Equal,
        /// <summary>
        /// Różne.
        /// </summary>
        [EnumMember]
        NotEqual,
        /// <summary>
        /// Większe od.
        /// </summary>
        [EnumMember]
        GreaterThan,
        /// <summary>
        /// Mniejsze od.
        /// </summary>
        [EnumMember]
        LessThan,
        /// <summary>
        /// Większe lub równe.
        /// </summary>
        [EnumMember]
        GreaterEqual,
        /// <summary>
        /// Mniejsze lub równe.
        /// </summary>
        [EnumMember]
        LessEqual,
        /// <summary>
        /// In (= ...)
        /// </summary>
        [EnumMember]
        In,
        /// <summary>
        /// Not In (!= ...)
        /// </summary>
        [EnumMember]
        NotIn,
        /// <summary>
        /// These names also appear in FilterConditionOperator, but with other numbers. Here Equal
        /// is 0 and Contains is 8; there Equal is 2. Map between the two enums by name, not by
        /// casting the integer.
        /// </summary>
        [EnumMember]
        Contains,
        [EnumMember]
        DoesNotContain,
    }

    /// <summary>
    /// Enum Image i Location dla Buttona, Label, TrackMenuItem . 
    /// </summary>
    [DataContract]
    public enum ItemLocation
    {
        /// <summary>
        /// Left is value 0, so an ItemLocation that was never set reads as Left, not Hidden.
        /// </summary>
        [EnumMember]
        Left,
        [EnumMember]
        Top,
        [EnumMember]
        Right,
        [EnumMember]
        Bottom,
        [EnumMember]
        Hidden,
        /// <summary>
        /// LeftRight is a value of its own. The enum has no [Flags], so it is not Left combined
        /// with Right.
        /// </summary>
        [EnumMember]
        LeftRight,
        [EnumMember]
        Center,

        // Values the client's views and pages name.
        [EnumMember]
        None,
    }
    /// <summary>
    /// Enum Image i Location dla Picker na liście. 
    /// </summary>
    [DataContract]
    public enum ListItemLocation
    {
        /// <summary>
        /// Default is 0 and is what an unset ListItemLocation reads as.
        /// </summary>
        [EnumMember]
        Default,
        [EnumMember]
        Near,
        [EnumMember]
        Far,

        // Values the client's views and pages name.
        [EnumMember]
        Center,
        [EnumMember]
        End,
        [EnumMember]
        None,
        [EnumMember]
        Start,
        [EnumMember]
        Top,
    }

    /// <summary>
    /// Enum type filtra.
    /// </summary>
    [DataContract]
    public enum FilterType
    {
        /// <summary>
        /// And is 0, so a FilterType left unset reads as And.
        /// </summary>
        [EnumMember]
        And,
        [EnumMember]
        Or,
    }

    /// <summary>
    /// Enum typu karty.
    /// </summary>
    [DataContract]
    public enum MobileObjectViewType
    {
        /// <summary>
        /// Widok tylko do odczytu
        /// </summary>
        [EnumMember]
        View,
        /// <summary>
        /// Nowy obiekt
        /// </summary>
        [EnumMember]
        New,
        /// <summary>
        /// Edycja obiektu
        /// </summary>
        [EnumMember]
        Edit,
        /// <summary>
        /// Filtr
        /// </summary>
        [EnumMember]
        Filter,
        /// <summary>
        /// Filtr zaawansowany (wraz z obiektami odwołań)
        /// </summary>
        [EnumMember]
        AdvancedFilter,
        /// <summary>
        /// Lista
        /// </summary>
        [EnumMember]
        List,
        /// <summary>
        /// Pasek narzędzi listy
        /// </summary>
        [EnumMember]
        ListToolbar,
        /// <summary>
        /// Lista zaznaczenia
        /// </summary>
        [EnumMember]
        ListSelected,
        /// <summary>
        /// Wybór z listy
        /// </summary>
        [EnumMember]
        Reference,
        /// <summary>
        /// Ribbon (karta + akcje) do trybu "View" obiektu
        /// </summary>
        [EnumMember]
        Ribbon,
        /// <summary>
        /// Nagłówek kafla
        /// </summary>
        [EnumMember]
        TileHeader,
        /// <summary>
        /// Kafel  w siatce całego ekranu.
        /// </summary>
        [EnumMember]
        Tile,
        /// <summary>
        /// Kafel zminimalizowany w siatce
        /// </summary>
        [EnumMember]
        TileMinimized,
        /// <summary>
        /// Zmaksymalizowany kafel na pół ekranu
        /// </summary>
        [EnumMember]
        TileMaximized,
        /// <summary>
        /// Widok do drukowania
        /// </summary>
        [EnumMember]
        Print,
        /// <summary>
        /// Element siatki
        /// </summary>
        [EnumMember]
        GridRow,
        /// <summary>
        /// Wyszukanie opisu z kolumn opisowych
        /// </summary>
        [EnumMember]
        Name,
        /// <summary>
        /// Lista do drukowania
        /// </summary>
        [EnumMember]
        ListPrint,
        /// <summary>
        /// Formularz: the read view of a record laid out as a grid of its properties, with its
        /// navigation paths on a second tab.
        /// </summary>
        [EnumMember]
        Form,
        /// <summary>
        /// Ikona: the Navigator's icon view.
        /// </summary>
        [EnumMember]
        Icon,

        // View types the client's views and pages name.
        [EnumMember]
        Default,
        [EnumMember]
        ContentInline,
        [EnumMember]
        Unknown,
        [EnumMember]
        Menu,
        [EnumMember]
        Drilldown,
        [EnumMember]
        Detail,
        [EnumMember]
        Action,
        [EnumMember]
        System,
        [EnumMember]
        ListView,
        [EnumMember]
        Layout,
        [EnumMember]
        Header,
        [EnumMember]
        SummaryView,
        [EnumMember]
        SummaryTileView,
        [EnumMember]
        MobileObjectView,
        [EnumMember]
        LogOnChange,
        [EnumMember]
        ListItem,
        [EnumMember]
        GridView,
        [EnumMember]
        Embedded,
        [EnumMember]
        ButtonsBarMenu,
        [EnumMember]
        ButtonsBar,
        [EnumMember]
        ZRibbon,
        [EnumMember]
        Window,
        [EnumMember]
        WORKFLOW,
        [EnumMember]
        Root,
        [EnumMember]
        RibbonObject,
        [EnumMember]
        RibbonNavigator,
        [EnumMember]
        ReferenceView,
        [EnumMember]
        ObjectList,
        [EnumMember]
        ObjectGrid,
        [EnumMember]
        MediaBar,
        [EnumMember]
        Map,
        [EnumMember]
        ItemDetailsExtended,
        [EnumMember]
        InteractiveEdit,
        [EnumMember]
        Input,
        [EnumMember]
        Home,
        [EnumMember]
        GridViewRowDesignerInEdit,
        [EnumMember]
        GridViewRowDesigner,
        [EnumMember]
        Grid,
        [EnumMember]
        GRIDCELL,
        [EnumMember]
        EDIT,
        [EnumMember]
        DetailsView,
        [EnumMember]
        Content,
        [EnumMember]
        BasicFilter,
        // The view a chart takes its axis and series values from; the designer offers their names.
        [EnumMember]
        Chart,
        // Views the designer gives their own item lists: a post, the start view, an appointment
        // card, the settings view and dashboards with their rows.
        [EnumMember]
        Post,
        [EnumMember]
        Start,
        [EnumMember]
        Card,
        [EnumMember]
        Settings,
        [EnumMember]
        Dashboard,
        [EnumMember]
        DashboardRow,
        // The pages' own views: an image record's page and the parent shown above a list.
        [EnumMember]
        Image,
        [EnumMember]
        CollectionHeader,
        [EnumMember]
        Progress,
        // Report and pivot-table views, which the design view heads with their object's name.
        [EnumMember]
        ReportView,
        [EnumMember]
        PivotView,
        // A calendar view; the designer draws its header with the date picker and its buttons.
        [EnumMember]
        Calendar,
        // Views whose sections the designer lays out without the grid and list layout editors:
        // the log-in view, and the master and master-detail views.
        [EnumMember]
        Login,
        [EnumMember]
        Master,
        [EnumMember]
        MasterDetail,
        // Views a preview can be shown in besides View (the ShowPreview activity's editor offers
        // their names).
        [EnumMember]
        Page,
        [EnumMember]
        Control,
    }

    /// <summary>
    /// Enum rodzaju karty.
    /// </summary>
    [DataContract]
    public enum MobileObjectCollectionViewType
    {
        /// <summary>
        /// Auto is 0 and is the value of an unset collection view type.
        /// </summary>
        [EnumMember]
        Auto,
        [EnumMember]
        List,
        [EnumMember]
        Tile,
        [EnumMember]
        TileFullScreenPreview,
        [EnumMember]
        TileNoPreview,
        [EnumMember]
        Schedule,

        // Values the client's views and pages name.
        [EnumMember]
        DoubleTile,
        [EnumMember]
        External,
        [EnumMember]
        MetroTile,
        [EnumMember]
        SingleTile,
    }

    /// <summary>
    /// Enum typu dla parametru funkcji.
    /// </summary>
    [DataContract]
    public enum MobileObjectType
    {
        /// <summary>
        /// Values are fixed explicitly, so reordering members keeps their numbers. Unknown is -1,
        /// not 0, so default(MobileObjectType) is LongInteger and an unset field does not read as
        /// Unknown.
        /// </summary>
        [EnumMember]
        Unknown = -1,
        [EnumMember]
        LongInteger = 0,
        [EnumMember]
        Integer = 1,
        [EnumMember]
        Double = 2,
        [EnumMember]
        Decimal = 3,
        [EnumMember]
        Boolean = 4,
        [EnumMember]
        Text = 5,
        [EnumMember]
        Date = 6,
        [EnumMember]
        Time = 7,
        [EnumMember]
        DateTime = 8,
        [EnumMember]
        Binary = 9,
        [EnumMember]
        Guid = 10,

        // Values the client's views and pages name.
        [EnumMember]
        Image,
        [EnumMember]
        Int32,
        [EnumMember]
        Int64,
        [EnumMember]
        Location,
        [EnumMember]
        Logic,
        [EnumMember]
        Number,
        [EnumMember]
        Number64,
        [EnumMember]
        NumberDecimal,
        [EnumMember]
        NumberDouble,
        [EnumMember]
        SimpleString,
        [EnumMember]
        TextBox,
        // Types the designer's property and variable editors name.
        [EnumMember]
        Alias,
        [EnumMember]
        File,
        [EnumMember]
        JSON,
        [EnumMember]
        ObjectCollection,
        [EnumMember]
        MobileReference,
        // A date and time with its offset from UTC; certificate validity dates may be bound to it.
        [EnumMember]
        DateTimeOffset,
    }

    /// <summary>
    /// Typ parametru funkcji.
    /// </summary>
    [DataContract]
    public enum MobileParameterType
    {
        /// <summary>
        /// Brak
        /// </summary>
        [EnumMember]
        None,
        /// <summary>
        /// Stała
        /// </summary>
        [EnumMember]
        Constant,
        /// <summary>
        /// Funkcja
        /// </summary>
        [EnumMember]
        Function,
        /// <summary>
        /// Ustawienia
        /// </summary>
        [EnumMember]
        Settings,
        /// <summary>
        /// Pole bieżącego obiektu
        /// </summary>
        [EnumMember]
        DataItem,

        // Values the client's views and pages name.
        [EnumMember]
        Content,
        [EnumMember]
        Object,
        // A value taken from a dictionary; the designer's query parameters switch on it.
        [EnumMember]
        Dictionary,
    }

    /// <summary>
    /// Nazwa uprawnienia operacji.
    /// </summary>
    [DataContract]
    public enum MobilePermissionName
    {
        /// <summary>
        /// Uprawnienie specjalne do wykonania określonej akcji.
        /// </summary>
        [EnumMember]
        Special,
        /// <summary>
        /// Wykonanie operacji utworzenia obiektu.
        /// </summary>
        [EnumMember]
        Create,
        /// <summary>
        /// Wykonanie operacji odczytu obiektu.
        /// </summary>
        [EnumMember]
        Read,
        /// <summary>
        /// Wykonanie operacji aktualizacji obiektu.
        /// </summary>
        [EnumMember]
        Update,
        /// <summary>
        /// Wykonanie operacji usunięcia obiektu.
        /// </summary>
        [EnumMember]
        Delete,
    }

    /// <summary>
    /// Enum typu klienta mobilnego.
    /// </summary>
    [DataContract]
    public enum MobilePlatform
    {
        /// <summary>
        /// Unknown is 0, the value an unset MobilePlatform takes.
        /// </summary>
        [EnumMember]
        Unknown,
        [EnumMember]
        WindowsDesktop,
        [EnumMember]
        Windows,
        [EnumMember]
        Android,
        [EnumMember]
        iOS,
        [EnumMember]
        macOS,
        [EnumMember]
        Linux,
        [EnumMember]
        WebPage,

        // Values the client's views and pages name.
        [EnumMember]
        MacOS,
        [EnumMember]
        UWP,
        [EnumMember]
        Web,
        [EnumMember]
        WebApp,
        [EnumMember]
        Windows10,
        [EnumMember]
        WindowsStore,
    }

    /// <summary>
    /// Typ sekwencji do generowania numeru seryjnego.
    /// </summary>
    [DataContract]
    public enum MobileSequenceType
    {
        /// <summary>
        /// Ciąg cyfr "01234..".
        /// </summary>
        [EnumMember]
        Numeric,
        /// <summary>
        /// Ciąg małych liter "abcd..".
        /// </summary>
        [EnumMember]
        AlphabeticLowerCase,
        /// <summary>
        /// Ciąg dużych liter "ABC".
        /// </summary>
        [EnumMember]
        AlphabeticUpperCase,
        /// <summary>
        /// Ciąg małych liter i liczb "01234abcd".
        /// </summary>
        [EnumMember]
        AlphanumericLowerCase,
        /// <summary>
        /// Ciąg dużych liter i liczb "01234ABC".
        /// </summary>
        [EnumMember]
        AlphanumericUpperCase,
    }

    /// <summary>
    /// Enum strony, na której powinna zostać wykonana transformacja definicji aplikacji.
    /// </summary>
    public enum MobileApplicationTransformTarget
    {
        /// <summary>
        /// Unlike the DataContract enums in this file, this one carries no serialization
        /// attributes. LogOn is 0 and is the default.
        /// </summary>
        LogOn,
        Execute,
        View,
        Full,
        /// <summary>
        /// Serwisy uruchamiane na maszynie roboczej.
        /// </summary>
        Worker,
        Bridge,
    }

    /// <summary>
    /// Rodzaje błędów procesu walidacji aplikacji.
    /// </summary>
    public enum MobileApplicationValidationCode
    {
        /// <summary>
        /// BadDefinition is 0, so a default code reads as BadDefinition.
        /// </summary>
        BadDefinition,
        Missing,
        Duplicated,
        NeverUsed,
    }

    /// <summary>
    /// Enum typu błędu po stronie serwera aplikacji.
    /// </summary>
    [DataContract]
    public enum MobileExceptionType
    {
        /// <summary>
        /// Odmowa dostępu.
        /// </summary>
        [EnumMember]
        AccessDenied,
        /// <summary>
        /// Aplikacja mobilna została wykonana z innej lokalizacji niż serwer aplikacji.
        /// </summary>
        [EnumMember]
        AssertionError,
        /// <summary>
        /// Błąd aplikacji.
        /// </summary>
        [EnumMember]
        Error,
        /// <summary>
        /// Wyjątek nierozpoznany.
        /// </summary>
        [EnumMember]
        Exception,
        /// <summary>
        /// Błąd użytkownika
        /// </summary>
        [EnumMember]
        UserError,
    }

    /// <summary>
    /// Enum side mpbilnego hosta (serwera mobilnego lub klienta mobilnego).
    /// </summary>
    [DataContract]
    public enum MobileHostSide
    {
        /// <summary>
        /// Aplikacja mobilna wykonywana po stronie serwera aplikacji mobilnej pośredniego. 
        /// </summary>
        [EnumMember]
        Server,
        /// <summary>
        /// Aplikacja mobilna wykonywana po stronie oprogramowania mobilnego (PDA lub laptopa).
        /// </summary>
        [EnumMember]
        Client,
    }

    /// <summary>
    /// Enum a typem podzapytania.
    /// </summary>
    [DataContract]
    public enum MobileJoinType
    {
        /// <summary>
        /// Inner is 0 and is the default join type.
        /// </summary>
        [EnumMember]
        Inner,
        [EnumMember]
        Outer,
        [EnumMember]
        NotExists,
        /// <summary>
        /// The left record is kept when a joined record exists (the counterpart of NotExists).
        /// </summary>
        [EnumMember]
        Exists,
    }

    /// <summary>
    /// Nazwa operacji wykonywanych na obiektach strumieniowych.
    /// </summary>
    public enum MobileStreamOperation
    {
        /// <summary>
        /// Utworzenie nowego obiektu strumieniowego.
        /// </summary>
        Create,
        /// <summary>
        /// Odczytanie zawartości istniejącego obiektu strumieniowego.
        /// </summary>
        Read,
        /// <summary>
        /// Aktualizacja zawartości istniejącego obiektu strumieniowego.
        /// </summary>
        Update,
        /// <summary>
        /// Usunięcie zawartości istniejącego strumienia.
        /// </summary>
        Delete,
    }

    /// <summary>
    /// None (0) is the default value. Unknown (1) is a separate value, so a check against one does
    /// not match the other.
    /// </summary>
    public enum MobileSystemObjectName
    {
        None,
        Unknown,
        Requirements,
        Navigator,
        BuildApplicationSettings,
        Settings,
        Call,
        LocalChange,
        User,
        UserRole,
        Change,
        Filter,
        Lookup,
        LocalFile,
        // System objects named by the client and the runtime services.
        Users,
        HomePage,
        MobileTile,
        Registration,
        Any,
        AppointmentPreview,
        Command,
        DefaultTheme,
        Menu,
        MobileProcess,
        Navigation,
        NewObject,
        RefreshDataService,
        SendFileService,
        StartView,
        SystemMenu,
        Tab,
        UserBinding,
        Workflow,
        LogOn,
        Parameters,
    }

    /// <summary>
    /// Enum powiadomień synchronizacji.
    /// </summary>
    [DataContract]
    public enum NotificationToastType
    {
        /// <summary>
        /// None is 0, the value of an unset toast type.
        /// </summary>
        [EnumMember]
        None,
        [EnumMember]
        Single,
        [EnumMember]
        Bulk,
        [EnumMember]
        ServerAction,
    }

    /// <summary>
    /// Enum typ zdarzenia.
    /// </summary>
    [DataContract]
    public enum NotificationTriggerType
    {
        /// <summary>
        /// Any is 0 and is the default trigger type.
        /// </summary>
        [EnumMember]
        Any,
        [EnumMember]
        New,
    }

    /// <summary>
    /// Enum PaymentGateway - bramki płatności online.
    /// </summary>
    [DataContract]
    public enum PaymentGateway
    {
        /// <summary>
        /// There is no neutral member: value 0 is Dotpay, so an unset PaymentGateway reads as
        /// Dotpay.
        /// </summary>
        [EnumMember]
        Dotpay,
        [EnumMember]
        BlueMedia,
        [EnumMember]
        Przelewy24,
        [EnumMember]
        Posnet,
        // Gateways the designer's payment configuration names.
        [EnumMember]
        Mucke,
        [EnumMember]
        PayU,
        [EnumMember]
        MBank,
        [EnumMember]
        PayPal,
        [EnumMember]
        Monri,
    }

    /// <summary>
    /// Enum PicklistAppearance - wygląd kafla w Picklist.
    /// </summary>
    [DataContract]
    public enum PicklistAppearance
    {
        /// <summary>
        /// Text is 0 and is the default appearance.
        /// </summary>
        [EnumMember]
        Text,
        [EnumMember]
        Image,
        [EnumMember]
        ImageText,
        [EnumMember]
        TextImage,

        // Values the client's views and pages name.
        [EnumMember]
        ImageAfter,
    }

    /// <summary>
    /// Enum postaci szybkiego wyszukiwania.
    /// </summary>
    [DataContract]
    public enum QuickFindMode
    {
        /// <summary>
        /// opis w dowolnym miejscu pola
        /// </summary>
        [EnumMember]
        Everywhere,
        /// <summary>
        /// opis od początku pola
        /// </summary>
        [EnumMember]
        Start,
        /// <summary>
        /// opis od początku słowa
        /// </summary>
        [EnumMember]
        WordStart,
    }

    /// <summary>
    /// Enum akcji podejmowanej w sytuacji wystapienia konfliktu podczas synchronizacji.
    /// </summary>
    [DataContract]
    public enum SynchronizationConflictAction
    {
        /// <summary>
        /// Ask is 0 and is the default conflict action.
        /// </summary>
        [EnumMember]
        Ask,
        [EnumMember]
        Download,
        [EnumMember]
        Upload,
    }

    /// <summary>
    /// Enum trybów czasu ustalania ostatniej zmiany dla danych pobieranych z serwera.
    /// </summary>
    [DataContract]
    public enum SynchronizationFromServerMode
    {
        /// <summary>
        /// Default is 0 and is the value of an unset mode.
        /// </summary>
        [EnumMember]
        Default,
        [EnumMember]
        GetAllDataAtFirstAccess,
        [EnumMember]
        DenyAccess,
        [EnumMember]
        Online,
        /// <summary>
        /// The data source supplies the records, so their non-persistent properties too can be
        /// filtered at the source; the AndBLL form also runs the business logic there.
        /// </summary>
        [EnumMember]
        SyncDataSource,
        [EnumMember]
        SyncDataSourceAndBLL,
    }

    /// <summary>
    /// Stan synchronizacji.
    /// </summary>
    [DataContract]
    public enum SynchronizationState
    {
        /// <summary>
        /// Obiekt jeszcze nie został wysłany do serwera.
        /// </summary>
        [EnumMember]
        NotSynchronized,
        /// <summary>
        /// Obiekt jest zsynchronizowany z serwerem.
        /// </summary>
        [EnumMember]
        Synchronized,
        /// <summary>
        /// Podczas synchronizacyjnego zapisu wystąpił błąd.
        /// </summary>
        [EnumMember]
        Error,
        /// <summary>
        /// Zgłoszono potrzebę odświeżenia obiektu z serwera.
        /// </summary>
        [EnumMember]
        RefreshRequired,
        /// <summary>
        /// Zgłoszono potrzebę szczególnego potwierdzenia decyzji o usunięciu obiektu.
        /// </summary>
        [EnumMember]
        DeleteConfirmationRequired,

        // Values the client's views and pages name.
        [EnumMember]
        Blocked,
        [EnumMember]
        BlockedError,
        [EnumMember]
        CallError,
        [EnumMember]
        Collision,
        [EnumMember]
        DeletedPermanently,
        [EnumMember]
        Synchronizing,
        [EnumMember]
        Warning,
    }

    /// <summary>
    /// Enum ThemeColorMode.
    /// </summary>
    [DataContract]
    public enum ThemeColorMode
    {
        /// <summary>
        /// System is 0 and is the default theme mode.
        /// </summary>
        [EnumMember]
        System,
        [EnumMember]
        Light,
        [EnumMember]
        Dark,
    }

    /// <summary>
    /// Enum UnitType.
    /// </summary>
    [DataContract]
    public enum UnitType
    {
        /// <summary>
        /// General is 0 and is the default unit type.
        /// </summary>
        [EnumMember]
        General,
        [EnumMember]
        Currency,
        [EnumMember]
        Length,
        [EnumMember]
        Mass,
        [EnumMember]
        Time,
        [EnumMember]
        Temperature,
        [EnumMember]
        Amount,

        // Values the client's views and pages name.
        [EnumMember]
        Number,
    }

    /// <summary>
    /// Enum ValidatorType.
    /// </summary>
    [DataContract]
    public enum ValidatorType
    {
        /// <summary>
        /// None is 0, so an unset ValidatorType reads as None.
        /// </summary>
        [EnumMember]
        None,
        [EnumMember]
        Email,
        [EnumMember]
        Uri,
        [EnumMember]
        Pesel,
        [EnumMember]
        Nip,
        [EnumMember]
        Regon,
        /// <summary>
        /// Regon9 and Regon14 are values separate from Regon, so a check for Regon does not cover
        /// them.
        /// </summary>
        [EnumMember]
        Regon9,
        [EnumMember]
        Regon14,
        [EnumMember]
        Ean13,
        [EnumMember]
        Ean8,
        [EnumMember]
        Pwz,

        // Values the client's views and pages name.
        [EnumMember]
        Phone,
    }

    /// <summary>
    /// Rola pola ViewItem - kontroluje pokazanie go w obiektach zależności od poziomu rozwinięcia obiektu.
    /// </summary>
    [DataContract]
    public enum ViewItemVisibilityScope
    {
        /// <summary>
        /// ViewOrEdit is 0 and is the default scope.
        /// </summary>
        [EnumMember]
        ViewOrEdit,
        [EnumMember]
        View,
        [EnumMember]
        Edit,
    }
}
