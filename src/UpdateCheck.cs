using System;
using UnityEngine;
using UnityEngine.Networking;

// Checks a published version.json for a newer build. When one is out, the button says
// so and a tap opens the store page for this platform.
public class UpdateCheck : MonoBehaviour {
  public enum State { Unknown, Checking, UpToDate, Newer, Failed }
  /// <summary>
  /// Static, so the status and the latest info outlive the component and are read without an
  /// instance.
  /// </summary>
  public static State Status = State.Unknown;
  public static string LatestVersion = "";
  public static int LatestCode;
  public static string IosUrl = "", WindowsJsonUrl = "";
  public static string LastOpenedUrl = "";
  public static bool ForceWindows;
  public static int Checks;
  public static UpdateCheck I;

  [Serializable] class VersionJson { public string version; public int versionCode; public string ios; public string windows; }

  /// <summary>
  /// Compared with versionCode: the live build counts as newer only when its code is higher, e.g.
  /// 41 against 40. An equal code is up to date.
  /// </summary>
  const int BuildNumber = GameVersion.Build;

  public const string DefaultUrl = "https://updates.example/version.json";
  public const string PlayUrl = "https://play.google.com/store/apps/details?id=com.example.game";
  public const string TestFlightUrl = "itms-beta://"; // fallback if the iOS link is missing
  public const string WindowsUrl = "https://updates.example/builds-7e3f/";

  public static string Label {
    get { return "Version " + Application.version + " (build " + BuildNumber + ")"; }
  }

  // Overrides of the check's address (used by tests and unusual builds): OverrideUrl
  // wins, then the -versionurl command-line argument.
  public static string OverrideUrl;
  internal static string Arg(string n) {
    var a = Environment.GetCommandLineArgs();
    // Returns the word after the first match. A flag given as the last argument has no value and
    // yields null.
    for (int i = 0; i < a.Length - 1; i++) if (a[i] == n) return a[i+1];
    return null;
  }
  static bool Has(string n) {
    foreach (var a in Environment.GetCommandLineArgs()) if (a == n) return true;
    return false;
  }
  public static string Url { get {
    return OverrideUrl ?? Arg("-versionurl") ?? DefaultUrl;
  } }

  /// <summary>
  /// Checks, ForceWindows and the instance are left as they are.
  /// </summary>
  public static void ResetForTest() {
    Status = State.Unknown;
    LatestVersion = ""; LatestCode = 0; IosUrl = ""; WindowsJsonUrl = ""; LastOpenedUrl = "";
  }

  public static void Ensure() {
    if (I) return;
    // Kept across scene loads. The first Ensure also starts a check.
    var go = new GameObject("UpdateCheck"); DontDestroyOnLoad(go);
    I = go.AddComponent<UpdateCheck>(); I.Check();
  }

  /// <summary>
  /// Only one fetch runs at a time; a call while checking is ignored.
  /// </summary>
  public void Check() { if (Status != State.Checking) StartCoroutine(Fetch()); }

  System.Collections.IEnumerator Fetch() {
    // Saved before Checking is set, so a failure can restore it.
    var was = Status;
    Status = State.Checking; Checks++;
    var url = Url;
    // The ticks query defeats caches for http(s) addresses. It is joined with & when the address
    // already has a query. Other schemes are fetched as is.
    if (url.StartsWith("http")) url += (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
    using (var w = UnityWebRequest.Get(url)) {
      // In seconds.
      w.timeout = 8;
      yield return w.SendWebRequest();
      if (w.result != UnityWebRequest.Result.Success) {
        // a failed check never overwrites information we already have
        Status = (was == State.Unknown || was == State.Checking) ? State.Failed : was;
        Debug.Log("[Update] check failed quietly: " + w.result);
        yield break;
      }
      VersionJson v = null;
      // Malformed text is caught and handled like a bad file.
      try { v = JsonUtility.FromJson<VersionJson>(w.downloadHandler.text); } catch { }
      // JsonUtility leaves missing fields at 0 or null, so a zero code or an empty version marks
      // the file as bad.
      if (v == null || v.versionCode <= 0 || string.IsNullOrEmpty(v.version)) {
        Status = (was == State.Unknown || was == State.Checking) ? State.Failed : was;
        Debug.Log("[Update] bad version.json, ignored");
        yield break;
      }
      LatestVersion = v.version; LatestCode = v.versionCode;
      // Stored as empty rather than null, since StoreUrl calls StartsWith on them.
      IosUrl = v.ios ?? ""; WindowsJsonUrl = v.windows ?? "";
      Status = v.versionCode > BuildNumber ? State.Newer : State.UpToDate;
      Debug.Log("[Update] live " + v.version + " (" + v.versionCode + "), this build " + Application.version
        + " (" + BuildNumber + ") -> " + Status);
    }
  }

  public static string ButtonText {
    get {
      switch (Status) {
        case State.Newer: return "Update to " + LatestVersion;
        case State.UpToDate: return "Up to date";
        case State.Checking: return "Checking...";
        // Unknown and Failed both offer a fresh check.
        default: return "Check for update";
      }
    }
  }

  // On Windows (and in the Windows editor), the Play link is exactly what a Windows user
  // must not be sent to.
  public static bool UseWindowsStore =>
    ForceWindows || Has("-updatewin") ||
    Application.platform == RuntimePlatform.WindowsPlayer ||
    Application.platform == RuntimePlatform.WindowsEditor;

  // The link from version.json is used only if it points where expected; otherwise the
  // built-in fallback for the platform.
  public static string StoreUrl {
    get {
      if (UseWindowsStore)
        return !string.IsNullOrEmpty(WindowsJsonUrl) &&
               WindowsJsonUrl.StartsWith("https://") &&
               WindowsJsonUrl.Contains("/builds-7e3f") ? WindowsJsonUrl : WindowsUrl;
      if (Application.platform == RuntimePlatform.IPhonePlayer)
        return (IosUrl.StartsWith("https://apps.apple.com") ||
                IosUrl.StartsWith("https://testflight.apple.com")) ? IosUrl : TestFlightUrl;
      // Android and every other platform get the Play link.
      return PlayUrl;
    }
  }

  // Testable: `-noopenurl` skips the browser, so a UI test can assert the recorded
  // LastOpenedUrl.
  public static void Tap() {
    // On a cold first tap Ensure starts the check, so the I.Check below finds it running and does
    // nothing.
    Ensure();
    if (Status == State.Newer) {
      LastOpenedUrl = StoreUrl; Debug.Log("[Update] open store " + LastOpenedUrl);
      if (!Has("-noopenurl")) Application.OpenURL(LastOpenedUrl);
    } else I.Check();
  }
}
