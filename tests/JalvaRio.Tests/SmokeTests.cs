using Xunit;
namespace JalvaRio.Tests {
 public class SmokeTests { [Fact] public void Numbers() { Assert.True(EditForm.TryNumber("1.234,50", out var n)); Assert.Equal(1234.50m, n); } }
}
