using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalraRio
{
    /// <summary>
    /// 音效：WPF MediaPlayer 异步播放（wav/mp3/flac/ogg，格式由系统解码器支持），可叠放。
    /// 按键音受按键音开关控制，鼠标音由调用方按自己的开关决定，两者同用音量；弹幕音效用弹幕音量；试听不看开关。
    /// 音效包 = 一个装音频文件的文件夹（sounds/&lt;包&gt;、sounds/mouse/&lt;包&gt;）。
    /// </summary>
    public class SoundHub
    {
        static readonly string[] Exts = { ".wav", ".mp3", ".flac", ".ogg" };
        const int MaxVoices = 16;   // 同时发声上限，超出时最早的先停

        bool enable = true;
        int volume = 60, dmVolume = 80;
        string skinKey = "";
        // 播放器都在创建本对象的（UI）线程上建与放
        class Mixer { public readonly Dispatcher disp = Dispatcher.CurrentDispatcher; public readonly List<MediaPlayer> voices = new List<MediaPlayer>(); }
        readonly Mixer mix = new Mixer();

        public void Configure(bool enable, int volume) { this.enable = enable; this.volume = Clamp(volume); }
        public void SetDmVolume(int v) { dmVolume = Clamp(v); }
        public void SetSkinKey(string skinName) { skinKey = skinName ?? ""; }

        // 换皮肤前停掉所有正在播的声音
        public void Reset()
        {
            mix.disp.BeginInvoke(new Action(() =>
            {
                foreach (MediaPlayer p in mix.voices) { try { p.Stop(); p.Close(); } catch (Exception) { } }
                mix.voices.Clear();
            }));
        }

        public void Play(string file) { if (enable) PlayAt(file, volume); }
        public void PlayMouse(string file) { PlayAt(file, volume); }
        public void PlayDm(string file) { PlayAt(file, dmVolume); }
        public void PlayPreview(string file) { PlayAt(file, volume); }

        void PlayAt(string file, int vol)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file) || vol <= 0) return;
            mix.disp.BeginInvoke(new Action(() =>
            {
                try
                {
                    MediaPlayer p = new MediaPlayer();
                    p.Volume = vol / 100.0;
                    p.MediaEnded += (s, e) => Drop(p);
                    p.MediaFailed += (s, e) => { Log.W("音效播放失败 " + file + ": " + e.ErrorException.Message); Drop(p); };
                    if (mix.voices.Count >= MaxVoices) Drop(mix.voices[0]);
                    mix.voices.Add(p);
                    p.Open(new Uri(Path.GetFullPath(file)));
                    p.Play();
                }
                catch (Exception e) { Log.W("音效播放失败 " + file + ": " + e.Message); }
            }));
        }

        void Drop(MediaPlayer p)
        {
            mix.voices.Remove(p);
            try { p.Close(); } catch (Exception) { }
        }

        static int Clamp(int v) { return Math.Max(0, Math.Min(100, v)); }

        // 每帧都会查包内音频数：按文件夹修改时间缓存清单，文件增删后自动重读
        static readonly Dictionary<string, KeyValuePair<DateTime, List<string>>> packs = new Dictionary<string, KeyValuePair<DateTime, List<string>>>();

        static List<string> PackFiles(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new List<string>();
            DateTime t = Directory.GetLastWriteTimeUtc(dir);
            KeyValuePair<DateTime, List<string>> hit;
            lock (packs)
                if (packs.TryGetValue(dir, out hit) && hit.Key == t) return hit.Value;
            List<string> rs = new List<string>();
            foreach (string f in Directory.GetFiles(dir))
                if (Array.IndexOf(Exts, Path.GetExtension(f).ToLowerInvariant()) >= 0) rs.Add(f);
            rs.Sort(StringComparer.OrdinalIgnoreCase);
            lock (packs) packs[dir] = new KeyValuePair<DateTime, List<string>>(t, rs);
            return rs;
        }

        public static int PackCount(string dir) { return PackFiles(dir).Count; }

        // 第 i 个音频（文件名排序）；越界为 null
        public static string PackSound(string dir, int i)
        {
            List<string> fs = PackFiles(dir);
            return i >= 0 && i < fs.Count ? fs[i] : null;
        }
    }
}
