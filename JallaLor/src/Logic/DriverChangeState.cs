/*
 * Makes sure the TAP network adapter exists and is enabled by running the bundled devcon tool, and
 * records the outcome in NoTapDriver. One Process object is reused for up to three runs. A find
 * query locates the device, a status query checks it, and an enable command runs only when the
 * status says the device is disabled.
 */
using System;
using System.Diagnostics;

namespace JallaLor.Logic
{
  public static class DriverChangeState
  {
    //check and enable tap adapter, if disabled
    public static bool NoTapDriver;
    public static void EnableTap()
    {
      using var enableTap = new Process();
      // Chooses the x86 or x64 devcon build to match the operating system's bitness, with the
      // working directory set to the same folder.
      if (!Environment.Is64BitOperatingSystem)
      {
        enableTap.StartInfo.FileName = ProgramState.ProgramPath + "\\utils\\devcon\\x86\\devcon.exe";
        enableTap.StartInfo.WorkingDirectory = ProgramState.ProgramPath + "\\utils\\devcon\\x86";
      }
      else
      {
        enableTap.StartInfo.FileName = ProgramState.ProgramPath + "\\utils\\devcon\\x64\\devcon.exe";
        enableTap.StartInfo.WorkingDirectory = ProgramState.ProgramPath + "\\utils\\devcon\\x64";
      }
      enableTap.StartInfo.Arguments = "find *tap0901*";
      enableTap.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      enableTap.StartInfo.UseShellExecute = false;
      enableTap.StartInfo.CreateNoWindow = true;
      enableTap.StartInfo.RedirectStandardOutput = true;
      enableTap.Start();
      var commandResult = enableTap.StandardOutput.ReadToEnd();
      if (commandResult.Contains("matching device(s) found"))
      {
        // The device ID is the trimmed text before the first colon of the find output. For
        // example, output starting 'ROOT\NET\0000 : adapter' yields 'ROOT\NET\0000'.
        var deviceId = commandResult.Split(':')[0].Trim();
        enableTap.StartInfo.Arguments = "status \"@\"" + deviceId + "\"";
        enableTap.Start();
        commandResult = enableTap.StandardOutput.ReadToEnd();
        if (commandResult.Contains("Device is disabled"))
        {
          enableTap.StartInfo.Arguments = "enable \"@\"" + deviceId + "\"";
          enableTap.Start();
          enableTap.WaitForExit();
        }
        NoTapDriver = false;
        return;
      }
      Program.Log("Tap driver not found! Stop OVPN", null);
      NoTapDriver = true;
    }
  }
}
