// TEMPORARY placeholder declarations (owner: tracking helper). Delete a line when its type is written for real.
public class ULSeeTrackerInterface : UnityEngine.MonoBehaviour {}
public class tTrackerInfo {}
