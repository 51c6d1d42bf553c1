/*
 * Both review failures derive from InvalidOperationException, so one catch handles either; a
 * revision conflict always carries a fixed message.
 */
namespace Pelrenor.Domain;

public sealed class CadRecognitionRevisionConflictException : InvalidOperationException
{
    public CadRecognitionRevisionConflictException()
        : base("Recognition review revision changed.")
    {
    }
}

public sealed class CadRecognitionReviewValidationException : InvalidOperationException
{
    public CadRecognitionReviewValidationException(string message)
        : base(message)
    {
    }
}
