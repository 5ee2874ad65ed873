/*
 * Exception for acting on an already finished poll, carrying a poll action response for the
 * caller.
 */
using Ralvadex.Messenger.Api.Contracts;

namespace Ralvadex.Messenger.Api;

public sealed class PollClosedException : Exception
{
    public PollActionResponse Result { get; }

    public PollClosedException(PollActionResponse result)
        : base("Опрос уже завершён.")
    {
        Result = result;
    }
}
