using DisplayOS.Core;
using Xunit;
public class Smoke { [Fact] public void Mode() => Assert.Equal("1920 × 1080 a 60 Hz", new DisplayMode(1920,1080,60,32).ToString()); }
