using System.IO;
using Xunit;
using Xunit.Abstractions;

public class Job02Tests
{
    readonly ITestOutputHelper o;
    public Job02Tests(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void Explore()
    {
        using (var host = new TestHost())
        {
            host.Frames(5);
            o.WriteLine(ExampleHost.Command("press Tab"));
            o.WriteLine(ExampleHost.Command("click Setting_preset_1"));
            host.Frames(30);
            o.WriteLine(ExampleHost.Command("text Setting_intensity_Label"));
            o.WriteLine(ExampleHost.Command("text Setting_preset_Label"));
            o.WriteLine(ExampleHost.Command("text Overlay_Status"));
            o.WriteLine(File.ReadAllText(Path.Combine(host.Root, "config", ChaosNight.Plugin.Guid + ".cfg")));
            o.WriteLine(host.Log);
        }
    }
}
