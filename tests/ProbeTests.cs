using System.IO;
using JalraRio;
using Xunit;
public class ProbeTests {
  [Fact] public void SkinList() { var d = Path.Combine(Path.GetTempPath(), "pp"); Directory.CreateDirectory(Path.Combine(d,"a","img")); Assert.Single(Skin.ListSkins(d)); var s = new Skin(Path.Combine(d,"a"),"a"); Assert.Equal(0, s.SoundCount("standard")); }
  [Fact] public void Sound() { Assert.Equal(0, SoundHub.PackCount("/nonexist")); }
  [Fact] public void Input() { var h = new InputHub(); h.SetDeadzonePercent(20); }
}
