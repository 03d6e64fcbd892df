using QualeVo.Core;
using QualeVo.Host;

// Старт сервера распознавания: путь к stt.json - первым аргументом (нет - путь по умолчанию).
var cfg = SttConfig.Load(args.Length > 0 ? args[0] : null, out var cfgPath);
Log.Init(cfg.EffectiveLogDir);
Log.Info($"конфигурация: {cfgPath}");
await new SttHost(cfg).RunAsync();
