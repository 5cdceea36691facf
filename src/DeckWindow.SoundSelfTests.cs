/*
 * Self-check scenarios drive the soundboard through its normal entry points (Trigger, TogglePause,
 * command names passed to Dispatch, and volume controls). Each outcome goes to the check callback
 * as a pass flag with a Korean label. Each scenario writes test WAV files under AppInfo.Root, adds
 * temporary clips to settings and rebuilds the pads. It then polls engine state with WaitUntil or
 * fixed delays, so the results depend on real playback timing. Every scenario ends by stopping playback,
 * releasing its clips' players, clearing settings.Clips and rebuilding the pads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SoundDeck;

public partial class DeckWindow : Window
{
    // 효과음과 반복 칸의 재생, 모두 정지, 끝난 뒤 동작을 시험한다(볼륨 0).
    private async Task TestPlayback(Action<bool, string> check)
    {
        // Master 0 keeps the test silent, and this is checked below through the player's volume.
        // Clearing the clips first makes the pads hold only the test clips.
        settings.Master = 0;
        settings.Clips.Clear();
        string tone = Path.Combine(AppInfo.Root, "test-tone.wav");
        WriteWave(tone, 1);

        Clip effect = new() { Name = "시험 효과음", File = tone };
        Clip loop = new() { Name = "시험 반복", File = tone, Loop = true };
        settings.Clips.Add(effect);
        settings.Clips.Add(loop);
        RebuildPads();

        Trigger(effect);
        // WaitUntil polls until the clip is opened. The checks after it run even if that never
        // happens, so a timeout shows up as a failed check.
        await WaitUntil(() => engine.Opened.Contains(effect.Id), 30);
        check(engine.Opened.Contains(effect.Id) && engine.IsPlaying(effect), "무음 WAV 를 열고 효과음 재생(볼륨 0)");
        check(engine.PlayerOf(effect.Id).Volume == 0, "시험 중 실제 볼륨은 0");

        Trigger(loop);
        await Task.Delay(200);
        check(engine.Playing.Count == 2, "효과음과 반복이 함께 나옴");
        check(pads[loop.Id].Root.BorderBrush == Ui.B("Air")
              && pads[loop.Id].StatusRow.Children.OfType<TextBlock>().Any(t => t.Text == "재생 중"),
              "재생 중인 칸에 빨간 표시");

        // Pressing a looping clip's pad a second time stops it instead of restarting it.
        Trigger(loop);
        check(!engine.IsPlaying(loop), "반복은 다시 누르면 정지");

        Trigger(loop);
        // This goes through the command name, the same path a shortcut uses. Stop all must also
        // cancel clips that are still in Pending.
        Dispatch("sounds.stopAll");
        await Task.Delay(150);
        check(engine.Playing.Count == 0 && engine.Pending.Count == 0, "모두 정지는 열리는 중인 소리도 취소");

        Trigger(loop);
        // After 1900 ms a loop must still be playing, with its position back under 1.6. That means
        // it restarted instead of ending.
        await Task.Delay(1900);
        check(engine.IsPlaying(loop) && Pos(loop) < 1.6, "반복은 끝나면 처음부터 다시");
        StopAll();

        Trigger(effect);
        await Task.Delay(1900);
        check(!engine.IsPlaying(effect), "효과음은 끝나면 멈춤");
        StopAll();

        engine.Release(effect);
        engine.Release(loop);
        settings.Clips.Clear();
        RebuildPads();
    }

    // 일시정지, 이어 재생, 모두 일시정지를 시험한다.
    private async Task TestPause(Action<bool, string> check)
    {
        string file = Path.Combine(AppInfo.Root, "test-long.wav");
        WriteWave(file, 6);

        Clip clip = new() { Name = "시험 멈춤", File = file };
        Clip looped = new() { Name = "시험 멈춤 반복", File = file, Loop = true };
        settings.Clips.Add(clip);
        settings.Clips.Add(looped);
        RebuildPads();

        Trigger(clip);
        // Waiting until 0.35 makes the pause land mid-clip, so drift or later movement is
        // measurable.
        await WaitUntil(() => engine.Opened.Contains(clip.Id) && Pos(clip) >= 0.35, 40);
        TogglePause(clip);
        await Task.Delay(100);
        double pausedAt = Pos(clip);
        await Task.Delay(400);
        check(engine.IsPaused(clip) && !engine.IsPlaying(clip) && Math.Abs(Pos(clip) - pausedAt) < 0.05,
              "일시정지는 그 자리에서 멈춤");
        check(AutomationNameOf(pads[clip.Id].Pause).Contains("이어 재생"), "일시정지한 칸은 이어 재생 단추");

        TogglePause(clip);
        await Task.Delay(300);
        check(engine.IsPlaying(clip) && Pos(clip) > pausedAt + 0.1, "이어 재생은 멈춘 곳부터");

        engine.Pause(clip);
        // Triggering a paused clip restarts it from the beginning (position under 0.15) rather
        // than resuming it.
        Trigger(clip);
        check(engine.IsPlaying(clip) && Pos(clip) < 0.15, "일시정지 중 재생을 누르면 처음부터");

        Trigger(looped);
        await WaitUntil(() => engine.Opened.Contains(looped.Id), 30);
        await Task.Delay(300);
        Dispatch("sounds.pauseAll");
        check(engine.IsPaused(clip) && engine.IsPaused(looped) && engine.Playing.Count == 0, "모두 일시정지(반복 포함)");

        double clipAt = Pos(clip);
        double loopAt = Pos(looped);
        await Task.Delay(200);
        // A second pauseAll resumes both clips. Each must move on more than 0.1 from its own
        // paused position.
        Dispatch("sounds.pauseAll");
        await Task.Delay(300);
        check(engine.Playing.Count == 2 && Pos(clip) > clipAt + 0.1 && Pos(looped) > loopAt + 0.1,
              "모두 이어 재생은 각자 멈춘 곳부터");

        // A clip that was paused before StopAll must not be revived by the pauseAll that follows.
        engine.Pause(clip);
        StopAll();
        Dispatch("sounds.pauseAll");
        check(engine.Playing.Count == 0 && engine.Paused.Count == 0, "모두 정지 뒤에는 이어 재생으로 되살아나지 않음");

        // Releasing the player forces the next Trigger to open the file again. Pausing during that
        // open must leave the clip paused and out of Pending.
        engine.Release(clip);
        Trigger(clip);
        engine.Pause(clip);
        await WaitUntil(() => engine.Opened.Contains(clip.Id), 30);
        check(engine.IsPaused(clip) && !engine.Pending.Contains(clip.Id), "열리는 중에 멈추면 늦게 나오지 않음");

        StopAll();
        engine.Release(clip);
        engine.Release(looped);
        settings.Clips.Clear();
        RebuildPads();
    }

    // 겹침 멈춤, 숨긴 창의 단축키, 볼륨 입력, 설정 저장을 시험한다.
    private async Task TestOverlapAndVolume(Action<bool, string> check)
    {
        // The file is not written here. It is the one TestPause writes, so TestPause must run
        // first.
        string file = Path.Combine(AppInfo.Root, "test-long.wav");

        Clip first = new() { Name = "겹침 가", File = file, StopOnOtherStart = true };
        Clip second = new() { Name = "겹침 나", File = file };
        settings.Clips.Add(first);
        settings.Clips.Add(second);
        RebuildPads();

        Trigger(first);
        await WaitUntil(() => engine.Opened.Contains(first.Id), 40);
        Trigger(second);
        await WaitUntil(() => engine.Opened.Contains(second.Id), 40);
        check(!engine.IsPlaying(first) && engine.IsPlaying(second),
              "‘다른 소리가 나오면 멈추기’ 소리는 다른 소리가 나오면 멈춤");

        Trigger(first);
        check(engine.IsPlaying(first) && engine.IsPlaying(second), "함께 나오는 소리는 안 멈춤");

        // pauseAll must act while the window is hidden. The second dispatch resumes both clips
        // before the window is shown again.
        Hide();
        Dispatch("sounds.pauseAll");
        check(!IsVisible && engine.Paused.Count == 2, "창을 숨겨도 모두 일시정지 단축키가 됨");
        Dispatch("sounds.pauseAll");
        ShowDeck();
        StopAll();

        VolumeControl master = new("시험 전체", settings.Master, OnMasterChanged, false);
        VolumeControl single = new("시험 하나", first.Volume, v =>
        {
            first.Volume = v;
            engine.UpdateVolumes();
        }, false);
        // The inputs are percentages. 50 and 24 give 0.5 × 0.24 = 0.12 on the player.
        master.TestInput("50");
        single.TestInput("24");
        check(master.Commit() && single.Commit() && Math.Abs(engine.PlayerOf(first.Id).Volume - 0.12) < 1e-6,
              "전체 볼륨 × 소리 볼륨");

        // An empty string, text, values outside 0–100, NaN and Infinity are all rejected, and the
        // stored 0.24 stays unchanged.
        foreach (string bad in new[] { "", "abc", "-1", "101", "NaN", "Infinity" })
        {
            single.TestInput(bad);
            check(!single.Commit() && Math.Abs(first.Volume - 0.24) < 1e-6,
                  "잘못된 볼륨 숫자는 무시: " + (bad == "" ? "(빈칸)" : bad));
        }

        single.TestInput("12.5");
        check(single.Commit() && Math.Abs(first.Volume - 0.125) < 1e-6, "소수 볼륨");

        // The settings are saved, then read back from settingsPath and upgraded. The test clip's
        // flag and its 0.125 volume must both survive the round trip.
        settings.Master = 0;
        engine.UpdateVolumes();
        Save();
        Settings saved = SettingsStore.Read(settingsPath, out string error);
        SettingsStore.Upgrade(saved);
        check(error == null
              && saved.Clips.Single(c => c.Id == first.Id).StopOnOtherStart
              && Math.Abs(saved.Clips.Single(c => c.Id == first.Id).Volume - 0.125) < 1e-6,
              "설정 자동 저장(시험 설정 파일)");

        engine.Release(first);
        engine.Release(second);
        settings.Clips.Clear();
        RebuildPads();
    }

    private async void ReloadMusic()
    {
        // OpenMusicPicker starts only after RefreshMusic completes, so the picker is built from the
        // refreshed list.
        await RefreshMusic();
        await OpenMusicPicker();
    }

    private async void RefreshMusicAndPicker()
    {
        await RefreshMusic();
        await OpenMusicPicker();
    }
}
