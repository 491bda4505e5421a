namespace Evdanex.AppStudio.Extensions
{
    /// <summary>
    /// Passed to IUserExperience.SetCursor; Arrow is first and so is the zero value.
    /// </summary>
    public enum CursorType
    {
        Arrow,
        Hand,
        SizeNorthwestSoutheast,
        Normal,
        Resize,
        Move
    }

    public enum ExpirationType
    {
        Disabled,
        Absolute,
        Sliding
    }

    /// <summary>
    /// Used by IUserExperience.GetLocationAsync; Default is the zero value, which an unset field
    /// holds.
    /// </summary>
    public enum GeolocationAccuracy
    {
        Default,
        Lowest,
        Low,
        Medium,
        High,
        Best
    }

    /// <summary>
    /// Passed to IUserExperience.Navigate together with an optional QueryString.
    /// </summary>
    public enum NavigationTarget
    {
        Reload, SafeBack, Back, DataItem, List, Logon, Settings, Preview, Designer, DesignerService, Forward, Popup
    }

    /// <summary>
    /// Stopped is the zero value, so an unset state reads as Stopped.
    /// </summary>
    public enum PlayState
    {
        Stopped,
        Paused,
        Playing
    }

    /// <summary>
    /// Resolved to a MobileImage by IUserExperience.GetSystemImage. Values follow declaration order
    /// with None as 0, so inserting a member shifts every later number; add new images at the end.
    /// </summary>
    public enum SystemImage
    {
        None,
        Play,
        Connected,
        Disconnected,
        Menu,
        PlusMath,
        Home,
        Clock,
        Refresh,
        More,
        Save,
        Settings,
        Edit,
        Cloud,
        ToDo,
        FilingCabinet,
        Print,
        Expand,
        EditingDelete,
        Error,
        FilledFilter,
        EmptyFilter,
        Erase,
        Synchronize,
        Download,
        Upload,
        Undo,
        Grid,
        AscendingSorting,
        AscendingSortingChanged,
        DescendingSorting,
        ArrowRight,
        ArrowLeft,
        CircledRight2,
        Checkmark,
        UserInterfaceDelete,
        UserInterfaceDelete_Red,
        Search,
        ShowProperty,
        ZoomIn,
        Translation,
        RotateLeft,
        RotateRight,
        DragListUp,
        TopMenu,
        Visible,
        Scanner,
        Sent,
        About,
        Arrow,
        PaintPalette,
        SoftwareInstaller,
        Pin,
        List,
        Time,
        Key,
        Box,
        AddUser,
        ForgotPassword,
        DataInBothDirections,
        Start,
        CircledPlay,
        DataConfiguration,
        Privacy,
        Info,
        CustomerSupport,
        WindowsLogo,
        Compress,
        ResizeVertical,
        Today,
        ExpandArrow,
        CollapseArrow,
        Back,
        Forward,
        File,
        UncheckedCheckbox,
        CheckedCheckbox,
        IndeterminateCheckbox,
        GanttChart,
        Versions,
        MonthView,
        WeekView,
        DayView,
        ArrowUp,
        ArrowDown,
        EditRow,
        EditRowFilled,
        FileOpen,
        PreviewPane,
        Details,
        EditingCut,
        EditingCopy,
        EditingPaste,
        RunCommand,
        DropDownArrow,
        CircledArrowRight,
        CircledArrowDown,
        CircledCancel,
        FileDownloadAndOpen,
        FileCheckIn,
        FileOpenAndCheckOut,
        FileDiscardCheckOut,
        FileCheckOut,
        MultipleChoice,
        Visible_Green,
        PhotoGallery,
        Camera,
        VideoGallery,
        VideoCamera,
        Circled
    }
}
