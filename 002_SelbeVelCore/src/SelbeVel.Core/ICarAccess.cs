using System.Text.Json.Nodes;

namespace SelbeVel.Core;

public sealed class CarException : Exception
{
    public CarException(string message) : base(message) { }
}

public sealed record FoundCar(string Ip, string Vin, byte[] Raw);

/// <summary>Доступ к машине по сети через её шлюз.</summary>
public interface ICarAccess
{
    /// <summary>Ищет машины в сети: адрес, VIN и сырой ответ.</summary>
    List<FoundCar> Discover();
    /// <summary>Читает сводку машины через шлюз.</summary>
    JsonObject ReadInfo(string gatewayIp, IReadOnlyList<VoltageDid> voltageDids);
    /// <summary>Проверка связи со шлюзом за заданное время: удачные и неудачные попытки.</summary>
    (int Ok, int Sent) LinkStability(string gatewayIp, double seconds);

    public CodingBackup ReadCoding(string gatewayIp, string vin, JsonArray svk, byte ecu = 99,
        Action<int, int>? progress = null)
        => throw new NotSupportedException("coding backup is not available here");

    public RestoreReport RestoreCoding(string gatewayIp, CodingBackup backup, string vin,
        Action<string>? log = null)
        => throw new NotSupportedException("coding restore is not available here");

    public bool UnitAnswers(string gatewayIp, byte ecu) => true;
}
