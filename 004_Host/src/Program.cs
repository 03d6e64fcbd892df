using System.Windows.Forms;

namespace Host;

static class Bootstrap
{
    [STAThread]
    static int Main()
    {
        // GetCommandLineArgs includes the executable path first, so Skip(1) leaves only the user
        // arguments, matching what Main(string[]) would receive.
        var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
        
        if (Transcriber.IsLoadGen(args))
        {
            return Transcriber.RunAsync(args).GetAwaiter().GetResult();
        }

        // GUI 모드
        Application.EnableVisualStyles();
        // High-DPI mode and compatible text rendering must be set before any window is created.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.SetCompatibleTextRenderingDefault(false);

        // Thread pool 최적화: 스레드 카운트 늘려서 병렬 처리 개선
        ThreadPoolConfig.RaiseMinThreads(Environment.ProcessorCount * 2);

        Logger.InitializeLog();

        var app = new MainApplication();
        app.Arguments(args);
        app.InitializeComponent();
        return app.Run();
    }
}
