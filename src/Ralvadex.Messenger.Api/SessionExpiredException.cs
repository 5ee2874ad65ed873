/*
 * Exception with a fixed message meaning the session has expired.
 */
using System;

namespace Ralvadex.Messenger.Api;

public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException()
        : base("Сессия истекла")
    {
    }
}
