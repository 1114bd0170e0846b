/*
 * Turns login error codes into German user messages, and finds the relevant code for an exception
 * by walking its inner-exception chain.
 */
namespace Titan.Core;

public static class LoginErrors
{
  /// <summary>
  /// Unknown codes, including "oauth_failed", fall to the last generic message, which CompleteAsync
  /// uses to normalise unknown codes.
  /// </summary>
  public static string Describe(string code) => code switch
  {
    "browser_unavailable" => "Der Standardbrowser konnte nicht geöffnet werden. Bitte in Windows einen Standardbrowser festlegen und erneut anmelden.",
    "titan_too_many_attempts" => "Zu viele Anfragen. Bitte warte einige Minuten und versuche es erneut.",
    "membership_required" => "Dein Konto ist für diese App nicht freigeschaltet.",
    "access_denied" => "Die Anmeldung wurde auf der Webseite abgebrochen oder abgelehnt.",
    "token_invalid_client" => "Die App-Anmeldung ist auf der Webseite nicht richtig eingerichtet. Bitte die Platoonführung informieren.",
    "token_invalid_grant" => "Die Anmeldung ist abgelaufen oder wurde bereits verwendet. Bitte erneut anmelden.",
    "token_unsupported_grant_type" or "token_invalid_request" =>
      "Die Webseite konnte die App-Anmeldung nicht verarbeiten. Bitte die Platoonführung informieren.",
    "profile_unreachable" or "token_unreachable" =>
      "Der Anmeldedienst der Webseite ist nicht erreichbar. Bitte später erneut versuchen.",
    "invalid_identity" or "profile_denied" =>
      "Dein Konto konnte nicht bestätigt werden. Bitte erneut anmelden; bei Wiederholung die Platoonführung informieren.",
    "token_endpoint_error" or "token_response_invalid" or "profile_endpoint_error" or "profile_response_invalid" =>
      "Der Anmeldedienst der Webseite hat eine ungültige Antwort geliefert. Bitte die Platoonführung informieren.",
    _ => "Die Anmeldung ist fehlgeschlagen. Bitte versuche es erneut.",
  };

  public static string Describe(Exception exception)
  {
    // Searches from the outermost exception inward; the first LoginException carrying a Code or
    // any BridgeRequestException decides, and a LoginException without Code is skipped so its
    // inner exception is checked.
    for (var current = exception; current is not null; current = current.InnerException)
    {
      if (current is LoginException { Code: { } code }) return Describe(code);
      if (current is BridgeRequestException bridgeFailure) return Describe(bridgeFailure.Code);
    }
    // No code anywhere in the chain gives the generic fallback message.
    return Describe("oauth_failed");
  }
}
