/*
 * Microphone capture contract: start and stop recording, read buffered samples or receive them
 * through SamplesAvailable, and pick an input device by number.
 */
namespace PelriZa.Application.VoiceInput;

using System;

public interface IMicrophoneCaptureService : IDisposable
{
    void StartRecording();
    void StopRecording();
    Task StopRecordingAsync(CancellationToken ct = default);
    float[] GetBufferedSamples();
    event EventHandler<float[]>? SamplesAvailable;
    IReadOnlyList<(int Number, string Name)> GetAvailableDevices();
    void SetDevice(int deviceNumber);
}
