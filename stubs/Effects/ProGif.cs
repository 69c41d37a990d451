// Stand-in for the Pro GIF asset (PGif, ProGifRecorder, ProGifRecorderComponent): stand-in, recorders are
// kept by name and hold their settings; nothing is captured or written. A save reports its pre-processing
// done on the next frame, so the caller's save cycle completes.
using System;
using System.Collections.Generic;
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
    internal bool preProcessingPending;

    public void SetOverrideFrameDelay(float scale) { }

    public void SetScaleAndOffset(Vector2 scale, Vector2 offset) {
        this.scale = scale;
        this.offset = offset;
    }

    void Update() {
        if (!preProcessingPending) return;
        preProcessingPending = false;
        if (onPreProcessingDone != null) onPreProcessingDone();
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
