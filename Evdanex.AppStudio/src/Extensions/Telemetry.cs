/*
 * Sends exceptions and named events to an ITelemetry service taken from the shared service
 * provider. It attaches string properties about the exception and, when a MobileHost is given,
 * about the device, session, user and application. Validation, access-denied and user-error
 * exceptions go out as named events carrying their message and stack trace, while every other
 * exception goes through TrackError. Both public methods swallow any exception raised inside them.
 */
using System;
using System.Collections.Generic;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Extensions
{
  public class Telemetry
  {
    #region Stałe
    const string TelemetryUserName = "UserName";
    const string TelemetryControllerAddress = "ControllerAddress";
    const string TelemetryApplicationId = "ApplicationId";
    const string TelemetryApplicationName = "ApplicationName";
    const string TelemetryApplicationVersion = "ApplicationVersion";
    const string TelemetryClientVersion = "ClientVersion";
    #endregion

    #region Metody dokumentujące
    public static void TrackException(Exception ex
      , string details2 = null, MobileHost mh = null) {
      try {
        var mex = ex as MobileException;

        // A MobileException that marks itself as not visible in telemetry is dropped before
        // anything is built.
        if(mex != null && ! mex.IsVisibleInTelemetry)
          return;

        var e = MobileException.CreateException(ex, true);

        string s = null;

        // s is the event name, chosen in this priority order; when it stays null the exception is
        // reported through TrackError instead of as an event.
        if(ex is ValidationException)
          s = "ValidationException";
        else if(e.IsAccessDenied)
          s = "AccessDenied";
        else if(e.Type == MobileExceptionType.UserError)
          s = "UserError";

        // When no telemetry service is obtained, nothing is sent.
        var telemetry = ServiceProvider.Instance.GetServices<ITelemetry>(false);

        if(telemetry != null) {
          var dict = new Dictionary<string, string> {
            {"Type", e.Type.ToString()}
          };

          if(e.Id != null)
            dict["Id"] = e.Id;
          if(e.Details != null)
            dict["Details"] = e.Details;
          if(details2 != null)
            dict["Details2"] = details2;

          if(e.Type == MobileExceptionType.AssertionError)
            dict["Assertion"] = e.Assertion.ToString();

          // Message
          if(e.Message != null && e.Message != ex.Message)
            dict[s != null ? "Message2" : "Message"] = e.Message;

          if(mh != null)
            FillTelemetry(mh, dict);

          // For event reports, "Message" holds the raw ex.Message, which is why a differing
          // normalized message was stored earlier under "Message2".
          if(s != null) {
            if(ex.Message != null)
              dict["Message"] = ex.Message;

            // Reading StackTrace is guarded separately, so a failure there still lets the event be
            // sent.
            try {
              if(ex.StackTrace != null)
                dict["StackTrace"] = ex.StackTrace;
            } catch {
            }

            telemetry.TrackEvent(s, dict);
          } else
            telemetry.TrackError(ex, dict);
        }
      } catch {
      }
    }

    public static void TrackEvent(string eventName, MobileHost mh = null) {
      try {
        var telemetry = ServiceProvider.Instance.GetServices<ITelemetry>(false);

        if(telemetry != null) {
          if(mh != null) {
            var dict = new Dictionary<string, string>();

            FillTelemetry(mh, dict);

            telemetry.TrackEvent(eventName, dict);
          } else
            telemetry.TrackEvent(eventName, null);
        }
      } catch {
      }
    }

    /// <summary>
    /// Sets the device id and client version. When present, it also sets the controller address,
    /// user name, session id (encoded as Base64) and application id, name and version. A missing
    /// application name or version is written as an empty string.
    /// </summary>
    static void FillTelemetry(MobileHost mh, Dictionary<string, string> dict) {
      dict ["DeviceId"] = MobileHost.Configuration.DeviceId;
      dict [TelemetryClientVersion] = ServiceClient.Version.ToString();

      if(mh.ApplicationService.ControllerAddress != null)
        dict [TelemetryControllerAddress] = mh.ApplicationService.ControllerAddress.ToString();

      var user = mh.CurrentUser?.Name;

      if(user != null)
        dict[TelemetryUserName] = user;

      if (mh.ApplicationService.SessionId != null)
        dict["SessionId"] = Convert.ToBase64String(mh.ApplicationService.SessionId);

      // Informacje o aplikacji
      var ma = mh.Application;

      if(ma != null) {
        dict[TelemetryApplicationId] = ma.Id.ToString();
        dict[TelemetryApplicationName] = ma.Name ?? "";
        dict[TelemetryApplicationVersion] = ma.Version?.ToString() ?? "";
      }
    }

    #endregion
  }
}
