// TEMPORARY placeholder declarations (owner: app-classes helper). Delete a line when its type is written for real.
public class InputEventHandler : UnityEngine.MonoBehaviour { public enum State {MainScreen, IntroScreen, LoginScreen, AvatarsSelect, FacemasksSelect, Live2DSelect, RecentSelect, BackgroundsSelect, FullscreenSelectMenu, Calibrate, ScreenshotScreen, VideoScreen, SettingsScreen, LanguageSelectScreen, DlcShopMain, DlcShopPreview, DlcShopPopup, DeletePopup, ExitAppPopup, DownloadCustomLive2DAvatar, DownloadCustomLive2DAvatarTutorial} }
public class PinchZoom : UnityEngine.MonoBehaviour {}
public class VideoTextureCopy : UnityEngine.MonoBehaviour {}
public enum DailyReward {Login,Loyalty,Screenshot}
