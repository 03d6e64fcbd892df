using System;

namespace Host;

/// <summary>Пробный период истёк: синтез отказан.</summary>
internal sealed class LicenseExpiredException() : Exception(Localization.StringTable.GetString27());

/// <summary>Очередь синтеза заполнена.</summary>
internal sealed class QueueFullException() : Exception("Очередь синтеза заполнена");

/// <summary>Неизвестное значение скорости речи.</summary>
internal sealed class InvalidRateException(string value) : ArgumentException("Неизвестная скорость речи: " + value);

/// <summary>Запрос синтеза без текста для озвучивания.</summary>
internal sealed class InvalidRequestException() : Exception("Нет текста для синтеза");

/// <summary>Голосовая модель не загружена.</summary>
internal sealed class EngineUnavailableException(string reason) : Exception("Голосовая модель недоступна: " + reason);
