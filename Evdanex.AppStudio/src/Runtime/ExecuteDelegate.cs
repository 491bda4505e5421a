namespace Evdanex.AppStudio.Runtime {
    /// <summary>
    /// Represents a delegate method that gets called when a command is invoked.
    /// </summary>
    /// <param name="parameter">The parameter to be used whilst executing the delegate method. 
    /// This parameter is supplied by the Invoke method.</param>
    public delegate void ExecuteDelegate(object parameter);
}
