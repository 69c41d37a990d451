// Stand-in for the Pro GIF asset (PGif, ProGifRecorder, ProGifRecorderComponent): stand-in, recorders are
// kept by name and hold their settings; nothing is drawn, so the frames recorded are blank. A save reports
// its pre-processing done on the next frame, then writes the recorded frames (blank, of the size asked) as a
// GIF file in the recorder's save folder and reports it saved, so the caller's save cycle completes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class ProGifRecorder {
    public string name;
    public ProGifRecorderComponent recorderCom;
}

public class ProGifRecorderComponent : MonoBehaviour {
    public enum EncodePlayMode { Normal, Reverse }

    public EncodePlayMode m_EncodePlayMode;
    public string SaveFolder;
    public int width, height, fps, loop, quality;
    public float duration;
    public Vector2 scale = Vector2.one, offset;
    public bool recording;
    internal Action onPreProcessingDone;
    internal Action<int, float> onFileSaveProgress;
    internal Action<int, string> onFileSaved;
    internal bool preProcessingPending;
    float recordedSecs;
    static int saves;

    public void SetOverrideFrameDelay(float scale) { }

    public void SetScaleAndOffset(Vector2 scale, Vector2 offset) {
        this.scale = scale;
        this.offset = offset;
    }

    void Update() {
        if (recording) recordedSecs = Mathf.Min(recordedSecs + Time.deltaTime, duration);
        if (!preProcessingPending) return;
        preProcessingPending = false;
        int frames = Mathf.Max(1, Mathf.RoundToInt(recordedSecs * fps));
        if (onPreProcessingDone != null) onPreProcessingDone();
        int id = ++saves;
        string path = Path.Combine(SaveFolder, "GIF_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".gif");
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllBytes(path, Gif(frames));
        if (onFileSaveProgress != null) onFileSaveProgress(id, 1f);
        if (onFileSaved != null) onFileSaved(id, path);
    }

    /// <summary>A GIF89a of the given number of blank frames, width x height, at fps, looping as set.</summary>
    byte[] Gif(int frames) {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write("GIF89a".ToCharArray());
        w.Write((ushort)width);
        w.Write((ushort)height);
        w.Write(new byte[] { 0x81, 0, 0 });   // a global table of four colours, all black
        w.Write(new byte[12]);
        w.Write(new byte[] { 0x21, 0xFF, 11 });
        w.Write("NETSCAPE2.0".ToCharArray());
        w.Write(new byte[] { 3, 1 });
        w.Write((ushort)loop);
        w.Write((byte)0);
        byte[] image = Lzw(new byte[width * height], 2);
        for (int f = 0; f < frames; f++) {
            w.Write(new byte[] { 0x21, 0xF9, 4, 0 });
            w.Write((ushort)Mathf.RoundToInt(100f / Mathf.Max(1, fps)));   // the delay, in hundredths of a second
            w.Write(new byte[] { 0, 0, 0x2C, 0, 0, 0, 0 });
            w.Write((ushort)width);
            w.Write((ushort)height);
            w.Write(new byte[] { 0, 2 });
            for (int i = 0; i < image.Length; i += 255) {
                int n = Math.Min(255, image.Length - i);
                w.Write((byte)n);
                w.Write(image, i, n);
            }
            w.Write((byte)0);
        }
        w.Write((byte)0x3B);
        return o.ToArray();
    }

    /// <summary>GIF's variable-width LZW of the colour indices, codes packed from the low bit.</summary>
    static byte[] Lzw(byte[] pixels, int minSize) {
        var bytes = new List<byte>();
        var table = new Dictionary<int, int>();
        int clear = 1 << minSize, next = clear + 2, size = minSize + 1, bits = 0, acc = 0;
        Action<int> put = code => {
            acc |= code << bits;
            for (bits += size; bits >= 8; bits -= 8, acc >>= 8) bytes.Add((byte)acc);
        };
        put(clear);
        int prefix = pixels.Length > 0 ? pixels[0] : 0;
        for (int i = 1; i < pixels.Length; i++) {
            int key = prefix << 8 | pixels[i];
            if (table.TryGetValue(key, out int code)) { prefix = code; continue; }
            put(prefix);
            if (next < 4096) table[key] = next++;
            else { put(clear); table.Clear(); next = clear + 2; size = minSize + 1; }
            // The codes widen once the newest entry needs another bit.
            if (next - 1 == 1 << size && size < 12) size++;
            prefix = pixels[i];
        }
        put(prefix);
        put(clear + 1);
        if (bits > 0) bytes.Add((byte)acc);
        return bytes.ToArray();
    }
}

public static class PGif {
    static readonly Dictionary<string, ProGifRecorder> recorders = new Dictionary<string, ProGifRecorder>();
    static int width = 200, height = 200, fps = 15, loop, quality = 80;
    static float duration = 5f;

    public static void iSetRecordSettings(bool autoAspect, int width, int height, float duration, int fps, int loop, int quality) {
        PGif.width = width;
        PGif.height = height;
        PGif.duration = duration;
        PGif.fps = fps;
        PGif.loop = loop;
        PGif.quality = quality;
    }

    // Puts a recorder component on the camera and keeps it under recorderName.
    public static void iStartRecord(Camera camera, string recorderName, Action<float> onRecordProgress, Action onRecordDurationMax,
        Action onPreProcessingDone, Action<int, float> onFileSaveProgress, Action<int, string> onFileSaved) {
        var com = camera.GetComponent<ProGifRecorderComponent>();
        if (!com) com = camera.gameObject.AddComponent<ProGifRecorderComponent>();
        com.width = width;
        com.height = height;
        com.duration = duration;
        com.fps = fps;
        com.loop = loop;
        com.quality = quality;
        com.onPreProcessingDone = onPreProcessingDone;
        com.onFileSaveProgress = onFileSaveProgress;
        com.onFileSaved = onFileSaved;
        com.recording = true;
        recorders[recorderName] = new ProGifRecorder { name = recorderName, recorderCom = com };
    }

    public static ProGifRecorder iGetRecorder(string recorderName) {
        ProGifRecorder r;
        return recorders.TryGetValue(recorderName, out r) && r.recorderCom ? r : null;
    }

    public static void iStopRecord(string recorderName) {
        var r = iGetRecorder(recorderName);
        if (r != null) r.recorderCom.recording = false;
    }

    public static void iResumeRecord(string recorderName) {
        var r = iGetRecorder(recorderName);
        if (r != null) r.recorderCom.recording = true;
    }

    public static void iSaveRecord(string recorderName) {
        var r = iGetRecorder(recorderName);
        if (r == null) return;
        r.recorderCom.recording = false;
        r.recorderCom.preProcessingPending = true;
    }

    public static void iClearRecorder(string recorderName) {
        recorders.Remove(recorderName);
    }

    // Nothing was recorded, so there is nothing to show; loading is reported complete.
    public static void iPlayGif(ProGifRecorder recorder, Image destination, string playerName, Action<float> onLoading) {
        if (onLoading != null) onLoading(1f);
    }
}
