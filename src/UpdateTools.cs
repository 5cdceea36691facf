/*
 * The command-line update modes, run before any mutex or window. "--update-check" runs one
 * SafeCheck and "--verify-update" verifies the staged update; each writes what it found to the
 * file named after the flag, else to a file in AppInfo.Root, and returns Main's exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SoundDeck
{
    public static class UpdateTools
    {
        public static int Run(string mode, string[] args)
        {
            string flag = mode == "upd" ? "--update-check" : "--verify-update";
            int i = Array.IndexOf(args, flag);
            string file = i + 1 < args.Length ? args[i + 1]
                        : Path.Combine(AppInfo.Root, mode == "upd" ? "update-check.txt" : "verify-update.txt");
            var lines = new List<string> {
                "SoundDeck " + AppInfo.Version + (mode == "upd" ? " 업데이트 확인 " : " 받아 둔 판 확인 ")
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            int code = 0;
            if (mode == "upd")
            {
                CheckOutcome o = Updater.SafeCheck(AppInfo.Root, AppInfo.Version);
                lines.Add("결과: " + o);
                if (o.Kind == "failed" || o.Kind == "refused") code = 1;
            }
            else
            {
                string dir = Updater.FindPending(AppInfo.Root, AppInfo.Version);
                if (dir == null) lines.Add("받아 둔 새 판이 없어요.");
                else
                {
                    string v = Path.GetFileName(dir);
                    try
                    {
                        var files = Updater.VerifyStaged(dir, v, AppInfo.Version, Updater.TrustedKeys());
                        lines.Add("새 판 " + v + " 확인했어요.");
                        foreach (var f in files) lines.Add("- " + f.Name + " (" + f.Size + " 바이트, " + f.Sha256 + ")");
                    }
                    catch (Exception ex)
                    {
                        // A missing or changed file counts as a refusal, as it does for Apply.
                        lines.Add("새 판 " + Ko.Eul(v) + " 쓸 수 없어요: " + ex.Message);
                        code = 1;
                    }
                }
            }
            File.WriteAllLines(file, lines);
            return code;
        }
    }
}
