/* Stand-in for the app's native library "FaceRig" (camera and face tracker, video recorder, share sheet,
 * app store, ads, sign-in/savegame, game server, analytics): plain answers, nothing is rendered, encoded,
 * shared or bought. encryptBytesAES/decryptBytesAES do NOT encrypt or decrypt: they copy the bytes unchanged.
 *
 * Settings (environment variables of the process, read when first needed and again whenever their value changes):
 *   FACERIG_TRACKER_FILE  text file of tracker frames replayed by the tracker entry points; no file: no face.
 *   FACERIG_DLC_FILE      the store's catalogue: one JSON DLC item a line (InAppPurchasesManager.DLCItem); no file: empty.
 *   FACERIG_SAVEGAME_FILE the savegame, written on each change; no file yet: a new player's; no setting: in memory for the run.
 *
 * Savegame file: one value a line, "name value": loyaltyPoints, dayCount, and the reward times (unix seconds, as the app
 * sets them) loginTime, loyaltyTime, screenshotTime.
 *
 * Video: when a recording stops, a plain text file "frames=N width=W height=H" (the frames appended and the last size
 * asked) is written to the temp folder ($TMPDIR or /tmp); getVideoString answers its path, empty before any recording.
 *
 * Tracker file: one frame a line. Empty lines and lines starting with '#' are skipped. Each GetTrackerResults call
 * (once a frame, by ULSeeTrackerInterface) moves to the next frame; the last frame then holds.
 * A frame is a list of key=value pairs separated by spaces; lists of numbers are separated by commas.
 * Every key is optional; defaults in brackets.
 *   face=1|0                 a face is tracked in this frame [1]
 *   yaw= pitch= roll=        head angles in degrees [0]
 *   gazeL=x,y gazeR=x,y      eye gaze units of the left/right eye [unknown: +Infinity]
 *   closeL= closeR=          eye closure [0]
 *   squintL= squintR=        eye squint [0]
 *   upperLipLift= lowerLipDrop= kissLR= kiss= mouthCornerLift= jawDrop= mouthStretch= mouthStretchRight=
 *   mouthStretchUpset= mouthStretchUpsetRight= innerBrowRaiser= outerBrowRaiser= innerBrowRaiserRight=
 *   outerBrowRaiserRight=    raw action units of tTrackerInfo.actionUnits [0]
 *   visemes=NAME:weight,...  up to 3 visemes; NAME is one of AA AH AO AW OY EH IH EY Y R L W M N CH FV [none]
 *   talking=1|0              the face is talking [1 when the frame has visemes, else 0]
 *   confidence=              retargeting confidence 0..1 [1]
 *   lips=x,y,...             12 outer-lip points: left corner, 5 upper lip, right corner, 5 lower lip [0]
 *   browL=x,y,... browR=...  5 points of each eyebrow [0]
 *                            (offsets from the neutral face, in units of the contour's length; lips y down as in the image, brows y up)
 *   mask0= .. mask4=         a face of the face-mask tracker: pitch,yaw,roll,mouthOpen followed by the 68 landmarks
 *                            x0,y0,...,x67,y67 (the usual 68-point order) in image units: centred, divided by half
 *                            the image's longer side, y up [face not tracked]
 * Example:  yaw=20 jawDrop=0.8 closeL=1 closeR=1 visemes=AA:0.9
 */
#define _GNU_SOURCE
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define NUM_TRACKER_VALUES 26
#define NUM_VISEMES 3
#define NUM_RETARGET_VALUES 44
#define NUM_MASKS 5
#define NUM_MASK_VALUES 140

typedef struct
{
    int face;
    float values[NUM_TRACKER_VALUES];
    int visemeTypes[NUM_VISEMES];
    float visemeWeights[NUM_VISEMES];
    float confidence;
    float retarget[NUM_RETARGET_VALUES];
    int maskValid[NUM_MASKS];
    float mask[NUM_MASKS][NUM_MASK_VALUES];
} Frame;

/* one key of the frame line: where its numbers go in Frame.values / Frame.retarget */
typedef struct
{
    const char* name;
    int index;
    int count;
} Key;

static const Key s_valueKeys[] = {
    {"yaw", 0, 1}, {"pitch", 1, 1}, {"roll", 2, 1}, {"gazeL", 3, 2}, {"gazeR", 5, 2},
    {"closeL", 7, 1}, {"closeR", 8, 1}, {"squintL", 9, 1}, {"squintR", 10, 1}, {"talking", 11, 1},
    {"upperLipLift", 12, 1}, {"lowerLipDrop", 13, 1}, {"kissLR", 14, 1}, {"kiss", 15, 1},
    {"mouthCornerLift", 16, 1}, {"jawDrop", 17, 1}, {"mouthStretch", 18, 1}, {"mouthStretchRight", 19, 1},
    {"mouthStretchUpset", 20, 1}, {"mouthStretchUpsetRight", 21, 1}, {"innerBrowRaiser", 22, 1},
    {"outerBrowRaiser", 23, 1}, {"innerBrowRaiserRight", 24, 1}, {"outerBrowRaiserRight", 25, 1},
};

static const Key s_retargetKeys[] = {
    {"lips", 0, 24}, {"browL", 24, 10}, {"browR", 34, 10},
};

/* eVisemeTypes slot order */
static const char* s_visemeNames[16] = {
    "AA", "AH", "AO", "AW", "OY", "EH", "IH", "EY", "Y", "R", "L", "W", "M", "N", "CH", "FV"
};

/* one line on stdout, flushed at once so that it does not interleave with the .NET console */
#define SAY(...) do { printf("FaceRig: "); printf(__VA_ARGS__); printf("\n"); fflush(stdout); } while (0)

/* ---------------------------------------------------------------- files named by a setting */

typedef struct
{
    char* path;
    char** lines;
    int count;
} LineFile;

static void FreeLines(LineFile* f)
{
    for (int i = 0; i < f->count; i++)
        free(f->lines[i]);
    free(f->lines);
    free(f->path);
    f->lines = NULL;
    f->path = NULL;
    f->count = 0;
}

/* (re)reads the file named by the environment variable when that name changed; returns 1 when it was reloaded */
static int LoadLines(LineFile* f, const char* envName)
{
    const char* path = getenv(envName);
    if (path != NULL && path[0] == '\0')
        path = NULL;
    if ((path == NULL && f->path == NULL) || (path != NULL && f->path != NULL && strcmp(path, f->path) == 0))
        return 0;

    FreeLines(f);
    if (path == NULL)
        return 1;
    f->path = strdup(path);

    FILE* file = fopen(path, "r");
    if (file == NULL)
    {
        fprintf(stderr, "FaceRig: cannot read %s=%s\n", envName, path);
        return 1;
    }

    char* line = NULL;
    size_t size = 0;
    ssize_t len;
    while ((len = getline(&line, &size, file)) >= 0)
    {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
            line[--len] = '\0';
        const char* p = line;
        while (*p == ' ' || *p == '\t')
            p++;
        if (*p == '\0' || *p == '#')
            continue;
        f->lines = realloc(f->lines, sizeof(char*) * (f->count + 1));
        f->lines[f->count++] = strdup(p);
    }
    free(line);
    fclose(file);
    return 1;
}

/* ---------------------------------------------------------------- camera and tracker */

static LineFile s_trackerFile;
static Frame s_frame;
static int s_nextFrame = 0;
static int s_parsedFrame = -1;
static int s_frontFacing = 1;

static void ClearFrame(Frame* fr)
{
    memset(fr, 0, sizeof(*fr));
    fr->values[3] = fr->values[4] = fr->values[5] = fr->values[6] = INFINITY;
    for (int i = 0; i < NUM_VISEMES; i++)
        fr->visemeTypes[i] = -1;
}

static void ReadNumbers(const char* text, float* dest, int count)
{
    char* end;
    for (int i = 0; i < count && *text != '\0'; i++)
    {
        dest[i] = strtof(text, &end);
        if (end == text)
            break;
        text = end;
        if (*text == ',')
            text++;
    }
}

static void ReadVisemes(Frame* fr, const char* text)
{
    for (int n = 0; n < NUM_VISEMES && *text != '\0'; n++)
    {
        const char* colon = strchr(text, ':');
        if (colon == NULL)
            return;
        for (int v = 0; v < 16; v++)
        {
            if (strlen(s_visemeNames[v]) == (size_t)(colon - text) && strncasecmp(text, s_visemeNames[v], colon - text) == 0)
                fr->visemeTypes[n] = v;
        }
        char* end;
        fr->visemeWeights[n] = strtof(colon + 1, &end);
        text = end;
        if (*text == ',')
            text++;
    }
}

static void ParseFrame(Frame* fr, char* line)
{
    int talkingGiven = 0;
    ClearFrame(fr);
    fr->face = 1;
    fr->confidence = 1.0f;

    for (char* tok = strtok(line, " \t"); tok != NULL; tok = strtok(NULL, " \t"))
    {
        char* eq = strchr(tok, '=');
        if (eq == NULL)
            continue;
        *eq = '\0';
        const char* key = tok;
        const char* val = eq + 1;
        int known = 0;

        for (size_t i = 0; i < sizeof(s_valueKeys) / sizeof(s_valueKeys[0]); i++)
        {
            if (strcmp(key, s_valueKeys[i].name) == 0)
            {
                ReadNumbers(val, fr->values + s_valueKeys[i].index, s_valueKeys[i].count);
                known = 1;
            }
        }
        for (size_t i = 0; i < sizeof(s_retargetKeys) / sizeof(s_retargetKeys[0]); i++)
        {
            if (strcmp(key, s_retargetKeys[i].name) == 0)
            {
                ReadNumbers(val, fr->retarget + s_retargetKeys[i].index, s_retargetKeys[i].count);
                known = 1;
            }
        }
        if (strcmp(key, "talking") == 0)
            talkingGiven = 1;
        if (strcmp(key, "face") == 0)
        {
            fr->face = atoi(val) != 0;
            known = 1;
        }
        else if (strcmp(key, "confidence") == 0)
        {
            fr->confidence = strtof(val, NULL);
            known = 1;
        }
        else if (strcmp(key, "visemes") == 0)
        {
            ReadVisemes(fr, val);
            known = 1;
        }
        else if (strncmp(key, "mask", 4) == 0 && key[4] >= '0' && key[4] < '0' + NUM_MASKS && key[5] == '\0')
        {
            int m = key[4] - '0';
            fr->maskValid[m] = 1;
            ReadNumbers(val, fr->mask[m], NUM_MASK_VALUES);
            known = 1;
        }
        if (!known)
            fprintf(stderr, "FaceRig: unknown tracker key '%s'\n", key);
    }

    if (!talkingGiven)
        fr->values[11] = fr->visemeTypes[0] >= 0 ? 1.0f : 0.0f;
    if (!fr->face)
    {
        ClearFrame(fr);
    }
}

static void NextTrackerFrame(void)
{
    if (LoadLines(&s_trackerFile, "FACERIG_TRACKER_FILE"))
    {
        s_nextFrame = 0;
        s_parsedFrame = -1;
    }

    if (s_trackerFile.count == 0)
    {
        ClearFrame(&s_frame);
        return;
    }

    int index = s_nextFrame < s_trackerFile.count ? s_nextFrame : s_trackerFile.count - 1;
    if (index != s_parsedFrame)
    {
        char* copy = strdup(s_trackerFile.lines[index]);
        ParseFrame(&s_frame, copy);
        free(copy);
        s_parsedFrame = index;
    }
    if (s_nextFrame < s_trackerFile.count)
        s_nextFrame++;
}

int GetTrackerResults(float* values, int numValues)
{
    NextTrackerFrame();
    for (int i = 0; i < numValues && i < NUM_TRACKER_VALUES; i++)
        values[i] = s_frame.values[i];
    return s_frame.face;
}

float GetRetargetingOffsets(float* offsets, int numOffsets)
{
    for (int i = 0; i < numOffsets && i < NUM_RETARGET_VALUES; i++)
        offsets[i] = s_frame.retarget[i];
    return s_frame.face ? s_frame.confidence : 0.0f;
}

int GetFaceMaskLandmarks(int faceIndex, float* values, int numValues)
{
    if (faceIndex < 0 || faceIndex >= NUM_MASKS || !s_frame.face || !s_frame.maskValid[faceIndex])
        return 0;
    for (int i = 0; i < numValues && i < NUM_MASK_VALUES; i++)
        values[i] = s_frame.mask[faceIndex][i];
    return 1;
}

void GetLatestVisemes(int* visemeTypes, float* visemeWeights, int numVisemes)
{
    for (int i = 0; i < numVisemes; i++)
    {
        visemeTypes[i] = i < NUM_VISEMES ? s_frame.visemeTypes[i] : -1;
        visemeWeights[i] = i < NUM_VISEMES ? s_frame.visemeWeights[i] : 0.0f;
    }
}

void AppInit(int cameraIndex) { (void)cameraIndex; }
void AppRun(void* previewTextureID, void* unityMainTexture) { (void)previewTextureID; (void)unityMainTexture; }
void AppDestroy(void) {}
void EnableLandmarks(int enable) { (void)enable; }
void SetMainFaceIndex(int index) { (void)index; }

void GetPreviewTextureSize(int* width, int* height, int* isBGRA)
{
    *width = 480;
    *height = 640;
    *isBGRA = 1;
}

void GetPreferredVideoSize(int* width, int* height) { (void)width; (void)height; }
int GetCameraRotation(void) { return 0; }
int isFrontFacingCamera(void) { return s_frontFacing; }
void setFrontFacingCamera(int state) { s_frontFacing = state; }

/* ---------------------------------------------------------------- video recorder and share sheet */

static int s_recording = 0;
static int s_recordedFrames = 0;
static int s_videoWidth = 0;
static int s_videoHeight = 0;
static int s_videoCount = 0;
static char s_videoPath[4096] = "";

static void WriteVideoFile(void)
{
    const char* tmp = getenv("TMPDIR");
    char path[sizeof(s_videoPath)];
    snprintf(path, sizeof(path), "%s/facerig-video-%d-%d.txt", tmp != NULL && tmp[0] != '\0' ? tmp : "/tmp", (int)getpid(), ++s_videoCount);
    FILE* file = fopen(path, "w");
    if (file == NULL)
    {
        fprintf(stderr, "FaceRig: cannot write %s\n", path);
        return;
    }
    fprintf(file, "frames=%d width=%d height=%d\n", s_recordedFrames, s_videoWidth, s_videoHeight);
    fclose(file);
    strcpy(s_videoPath, path);
}

void StartStopVideoRecording(int mustBe3By4)
{
    s_recording = !s_recording;
    if (s_recording)
    {
        s_recordedFrames = 0;
        s_videoWidth = s_videoHeight = 0;
        SAY("video recording started%s", mustBe3By4 ? " (3:4)" : "");
    }
    else
    {
        WriteVideoFile();
        SAY("video recording stopped, %d frames recorded, video file %s", s_recordedFrames, s_videoPath);
    }
}

void AppendVideoFrame(void* pixels, int width, int height)
{
    (void)pixels;
    if (s_recording)
    {
        s_recordedFrames++;
        s_videoWidth = width;
        s_videoHeight = height;
    }
}

int getVideoStringLength(void) { return (int)strlen(s_videoPath); }

void getVideoString(char* dest, int strlen_)
{
    if (strlen_ <= 0)
        return;
    strncpy(dest, s_videoPath, strlen_ - 1);
    dest[strlen_ - 1] = '\0';
}

void ShareVideo(void) { SAY("share video %s (%d recorded frames)", s_videoPath, s_recordedFrames); }

void ShareScreenshot(void* pixels, int width, int height)
{
    (void)pixels;
    SAY("share screenshot %dx%d", width, height);
}

void ShareApplication(void) { SAY("share application"); }
void GetSupport(void) { SAY("open support"); }
void RateApplication(void) { SAY("rate application"); }
void VisitWebsite(const char* url) { SAY("visit website %s", url ? url : ""); }

/* ---------------------------------------------------------------- app store (answers unpaid) */

static LineFile s_dlcFile;
static int s_purchaseResult = 0; /* 0 processing, -1 failed */
static char** s_boughtIds = NULL;
static int s_boughtCount = 0;

int IsInAppBillingSetup(void) { return 1; }

int getDLCCount(void)
{
    LoadLines(&s_dlcFile, "FACERIG_DLC_FILE");
    return s_dlcFile.count;
}

int getDLCStringLength(int index)
{
    LoadLines(&s_dlcFile, "FACERIG_DLC_FILE");
    if (index < 0 || index >= s_dlcFile.count)
        return -1;
    return (int)strlen(s_dlcFile.lines[index]);
}

void getDLCString(int index, char* dest, int strlen_)
{
    LoadLines(&s_dlcFile, "FACERIG_DLC_FILE");
    if (strlen_ <= 0)
        return;
    dest[0] = '\0';
    if (index < 0 || index >= s_dlcFile.count)
        return;
    strncpy(dest, s_dlcFile.lines[index], strlen_ - 1);
    dest[strlen_ - 1] = '\0';
}

void PurchaseDlc(const char* productID, int currencyType)
{
    SAY("purchase %s (currency %d): failed, the store answers unpaid", productID ? productID : "", currencyType);
    s_purchaseResult = -1;
}

int GetPurchaseResult(void) { return s_purchaseResult; }

int IsDlcBought(const char* productId)
{
    for (int i = 0; productId != NULL && i < s_boughtCount; i++)
    {
        if (strcasecmp(s_boughtIds[i], productId) == 0)
            return 1;
    }
    return 0;
}

/* test-only: no code of the app calls it; only a test's own call may mark an item bought */
void FaceRigTest_SetDlcBought(const char* id, int bought)
{
    for (int i = 0; i < s_boughtCount; i++)
    {
        if (strcasecmp(s_boughtIds[i], id) == 0)
        {
            if (!bought)
            {
                free(s_boughtIds[i]);
                s_boughtIds[i] = s_boughtIds[--s_boughtCount];
            }
            return;
        }
    }
    if (bought)
    {
        s_boughtIds = realloc(s_boughtIds, sizeof(char*) * (s_boughtCount + 1));
        s_boughtIds[s_boughtCount++] = strdup(id);
    }
}

void DownloadDlc(const char* productID) { SAY("download %s: nothing to download", productID ? productID : ""); }
void RemoveDlc(const char* productId) { (void)productId; }
void RedeemCode(const char* code) { SAY("redeem code %s: nothing to unlock", code ? code : ""); }
void RestorePurchases(void) { SAY("restore purchases: nothing bought"); }
int areDlcQueueUpdatesAvailable(void) { return 0; }

/* ---------------------------------------------------------------- sign-in and savegame (in memory, or in FACERIG_SAVEGAME_FILE) */

static int s_loyaltyPoints = 0;
static int s_dayCount = 0;
static char s_rewardTimes[3][32] = {"0", "0", "0"};
static const char* s_rewardTimeNames[3] = {"loginTime", "loyaltyTime", "screenshotTime"};
static char* s_savegamePath = NULL;

/* (re)reads the savegame file when the setting's value changed */
static void LoadSavegame(void)
{
    const char* path = getenv("FACERIG_SAVEGAME_FILE");
    if (path != NULL && path[0] == '\0')
        path = NULL;
    if ((path == NULL && s_savegamePath == NULL) || (path != NULL && s_savegamePath != NULL && strcmp(path, s_savegamePath) == 0))
        return;

    free(s_savegamePath);
    s_savegamePath = path != NULL ? strdup(path) : NULL;
    if (path == NULL)
        return;

    s_loyaltyPoints = 0;
    s_dayCount = 0;
    for (int i = 0; i < 3; i++)
        strcpy(s_rewardTimes[i], "0");
    FILE* file = fopen(path, "r");
    if (file == NULL)
        return;
    char name[32];
    char value[32];
    while (fscanf(file, "%31s %31s", name, value) == 2)
    {
        if (strcmp(name, "loyaltyPoints") == 0)
            s_loyaltyPoints = atoi(value);
        else if (strcmp(name, "dayCount") == 0)
            s_dayCount = atoi(value);
        for (int i = 0; i < 3; i++)
        {
            if (strcmp(name, s_rewardTimeNames[i]) == 0)
                strcpy(s_rewardTimes[i], value);
        }
    }
    fclose(file);
}

static void SaveSavegame(void)
{
    if (s_savegamePath == NULL)
        return;
    FILE* file = fopen(s_savegamePath, "w");
    if (file == NULL)
    {
        fprintf(stderr, "FaceRig: cannot write FACERIG_SAVEGAME_FILE=%s\n", s_savegamePath);
        return;
    }
    fprintf(file, "loyaltyPoints %d\ndayCount %d\n", s_loyaltyPoints, s_dayCount);
    for (int i = 0; i < 3; i++)
        fprintf(file, "%s %s\n", s_rewardTimeNames[i], s_rewardTimes[i]);
    fclose(file);
}

int isSavegameAvailable(void) { return 1; }
void addLoyaltyPoints(int number) { LoadSavegame(); s_loyaltyPoints += number; SaveSavegame(); }
void setLoyaltyPoints(int number) { LoadSavegame(); s_loyaltyPoints = number; SaveSavegame(); }
int getLoyaltyPoints(void) { LoadSavegame(); return s_loyaltyPoints; }
void setDayCount(int count) { LoadSavegame(); s_dayCount = count; SaveSavegame(); }
int getDayCount(void) { LoadSavegame(); return s_dayCount; }

void setTimeString(const char* str, int rewardType)
{
    if (rewardType < 0 || rewardType >= 3 || str == NULL)
        return;
    LoadSavegame();
    strncpy(s_rewardTimes[rewardType], str, sizeof(s_rewardTimes[0]) - 1);
    s_rewardTimes[rewardType][sizeof(s_rewardTimes[0]) - 1] = '\0';
    SaveSavegame();
}

void getTimeString(char* dest, const char* src, int n, int rewardType)
{
    (void)src;
    if (n <= 0)
        return;
    LoadSavegame();
    const char* value = (rewardType >= 0 && rewardType < 3) ? s_rewardTimes[rewardType] : "0";
    strncpy(dest, value, n - 1);
    dest[n - 1] = '\0';
}

void unlockAchievement(int index)
{
    SAY("unlock achievement %d", index);
}

/* ---------------------------------------------------------------- ads */

int BannerLoaded(void) { return 1; }
int BannerRequired(void) { return 1; }
int getBannerHeight(void) { return 150; }
int getDeviceHeight(void) { return 1920; }
void toggleAds(int val) { SAY("ads %s", val ? "on" : "off"); }

/* ---------------------------------------------------------------- game server, network, notifications */

int getServerVersion(void) { return 1; }
int getCurrentAppVersion(void) { return 1; }
int isConnectedToInternet(void) { return 1; }
void retryServicesConnectionSafe(void) {}
int deleteAllDldedAvatars(void) { return 0; }
int isNotificationReady(void) { return -1; }
int getNotificationSize(int index) { (void)index; return -1; }

void popNotification(int index, char* dest, int strlen_)
{
    (void)index;
    if (strlen_ > 0)
        dest[0] = '\0';
}

/* ---------------------------------------------------------------- options, commands, analytics, texts */

void setUserOption(const char* optName, const char* optValue)
{
    SAY("user option %s=%s", optName ? optName : "", optValue ? optValue : "");
}

void NativeCommand(const char* command, const char* params)
{
    SAY("command %s %s", command ? command : "", params ? params : "");
}

void FlurryAnalyticsEvent(const char* event, const char* params)
{
    SAY("analytics %s %s", event ? event : "", params ? params : "");
}

void SetLocalizedString(const char* textId, const char* text) { (void)textId; (void)text; }

/* ---------------------------------------------------------------- bundle crypto: does NOT encrypt/decrypt */

static void CopyBytes(const unsigned char* input, int length, unsigned char* output, int outputLength)
{
    if (input == NULL || output == NULL)
        return;
    memcpy(output, input, (size_t)(length < outputLength ? length : outputLength));
}

void encryptBytesAES(const unsigned char* input, int length, unsigned char* output, int outputLength,
                     const unsigned char* key, int keyLen)
{
    (void)key; (void)keyLen;
    CopyBytes(input, length, output, outputLength);
}

void decryptBytesAES(const unsigned char* input, int length, unsigned char* output, int outputLength,
                     const unsigned char* key, int keyLen)
{
    (void)key; (void)keyLen;
    CopyBytes(input, length, output, outputLength);
}
