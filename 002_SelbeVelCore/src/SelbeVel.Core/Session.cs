namespace SelbeVel.Core;

/// <summary>Ключи сеанса: отправка, приём и ключ возобновления.</summary>
public sealed record SessionKeys(byte[] Send, byte[] Recv, byte[] Resume);

public sealed class HandshakeException : Exception
{
    public HandshakeException(string message) : base(message) { }
}

/// <summary>Что из принятого передать дальше и что ответить назад.</summary>
public sealed record GuardResult(byte[] Forward, byte[] Reply);

/// <summary>Фильтр данных канала Mux на стороне приёма.</summary>
public delegate GuardResult GuardFeed(byte[] data);
