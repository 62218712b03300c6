using System;
using System.IO;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class T1ProbeTests
{
	readonly ITestOutputHelper o;
	public T1ProbeTests(ITestOutputHelper o) { this.o = o; }

	[Fact]
	public void Probe()
	{
		string f = "/tmp/t1/probe.txt";
		File.WriteAllText(f, "yaw=20 gazeL=0.5,0.9 gazeR=0.5,0.9 innerBrowRaiser=0.2\n");
		Support.SetEnv("FACERIG_TRACKER_FILE", f);
		var sw = System.Diagnostics.Stopwatch.StartNew();
		Support.Boot();
		o.WriteLine("boot ms " + sw.ElapsedMilliseconds);
		InputFilter inf = App.Find<InputFilter>("InputFilter");
		o.WriteLine("avatar " + (inf.currentAvatar == null ? "null" : inf.currentAvatar.GetType() + " " + inf.currentAvatar.name));
		for (int k = 0; k < 4; k++)
		{
			Support.Frames(5);
			float[] a = inf.currentAvatar.trackerOutputInfo.actionInputs;
			string s = "";
			foreach (int i in new[] { 0, 1, 2, 9, 13, 20, 21, 22, 23, 26, 27, 32, 33, 34, 35 }) s += i + "=" + a[i].ToString("0.###") + " ";
			o.WriteLine(s);
		}
		float x = 0, y = 0, z = 0;
		inf.currentAvatar.LookAtCamera(ref x, ref y, ref z);
		o.WriteLine("look " + x + " " + y + " " + z);
		var t = App.Find<ULSeeTrackerInterface>("MainCamera");
		o.WriteLine("info yaw " + t.GetTrackerInfo().fYaw + " ret conf " + t.GetRetargetingInfo().confidence + " exc " + UnityHost.Exceptions.Count);
		foreach (var e in UnityHost.Exceptions) o.WriteLine(e.ToString());
		o.WriteLine("ms " + sw.ElapsedMilliseconds);
	}
}
