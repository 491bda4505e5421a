namespace Evdanex.AppStudio.Client.Designer
{
    /// <summary>
    /// Names the designer shares between its views and the paths of the designed application:
    /// the names of the designer views of the configuration records (the model type names the
    /// converter factory registers them under) and the path segments of the application's lists.
    /// </summary>
    public static class FrameworkConstants
    {
        public const string ViewNameEmailServerConfiguration = nameof(Model.EmailServerConfiguration);
        public const string ViewNameEmailServiceConfiguration = nameof(Model.EmailServiceConfiguration);
        public const string ViewNameDocumentServiceConfiguration = nameof(Model.DocumentServiceConfiguration);
        public const string ViewNamePaymentServiceConfiguration = nameof(Model.PaymentServiceConfiguration);
        public const string ViewNameHistory = "History";

        /// <summary>The application's list of e-mail service configurations, as a path segment.</summary>
        public const string EmailServiceConfigurations = nameof(Model.MobileApplication.EmailServiceConfigurations);
    }
}
