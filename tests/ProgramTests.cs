using System.IO;
using Xunit;

namespace OfficeCallDesk.Tests {
	/// <summary>The built exe's own modes, run with mono as a user would.</summary>
	public class ProgramTests {
		[Fact]
		public void SelfTestExitsZeroAndWritesPass() {
			string folder = Ui.NewFolder();
			using (var p = Ui.Start("--self-test", folder)) { Assert.True(p.WaitForExit(120000)); Assert.Equal(0, p.ExitCode); }
			Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "test-result.txt")));
		}

		// Mono doesn't scale a TableLayoutPanel's absolute rows and columns, so only the 100
		// percent cases can be held to no problem here.
		[Fact]
		public void LayoutTestNamesTwentyOneCasesWithNoProblemAtOneHundredPercent() {
			string folder = Ui.NewFolder();
			using (var p = Ui.Start("--layout-test", folder)) Assert.True(p.WaitForExit(300000));
			string[] lines = File.ReadAllLines(Path.Combine(folder, "layout-result.txt"));
			Assert.Contains("(21 layout cases;", lines[0]);
			Assert.DoesNotContain(lines, l => l.Contains(" 100: "));
		}
	}
}
