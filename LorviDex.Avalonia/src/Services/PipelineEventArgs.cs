namespace LorviDex.Avalonia.Services;

public class TranscriptionCompletedEventArgs : EventArgs
{
    public TranscriptionCompletedEventArgs(string rawText, string finalText, TimeSpan duration, double confidence)
    {
        RawText = rawText;
        FinalText = finalText;
        Duration = duration;
        Confidence = confidence;
    }

    public string RawText { get; }
    public string FinalText { get; }
    public TimeSpan Duration { get; }
    public double Confidence { get; }
}

public class TranscriptionErrorEventArgs : EventArgs
{
    public TranscriptionErrorEventArgs(string message, Exception? exception)
    {
        Message = message;
        Exception = exception;
    }

    public string Message { get; }
    public Exception? Exception { get; }
}

public class ShowPreviewEventArgs : EventArgs
{
    public ShowPreviewEventArgs(string transcribedText, double confidence)
    {
        TranscribedText = transcribedText;
        Confidence = confidence;
    }

    public string TranscribedText { get; }
    public double Confidence { get; }
}

public class FluxStatusEventArgs : EventArgs
{
    public FluxStatusEventArgs(bool isActive, string message)
    {
        IsActive = isActive;
        Message = message;
    }

    public bool IsActive { get; }
    public string Message { get; }
}
