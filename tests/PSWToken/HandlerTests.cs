/*
 * Tests Handler.SetToken and the program's interactive prompt, each inside a fresh temp folder.
 * The constructor makes that folder the current directory and Dispose restores the previous one,
 * so relative "appsettings.json" paths land there. The first two tests call SetToken directly. The
 * theory launches the built program under `script`, types a line and a key, and searches what it
 * prints.
 */
using System.Diagnostics;
using System.Text.Json;
using PSWToken;

namespace Tests.PSWToken;

public class HandlerTests : IDisposable
{
    /// <summary>
    /// This is read when the field is initialised, before the constructor changes directory, so
    /// Dispose can restore it.
    /// </summary>
    private readonly string _previous = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public HandlerTests() => Directory.SetCurrentDirectory(_folder);

    public void Dispose() => Directory.SetCurrentDirectory(_previous);

    [Fact]
    public void SetToken_WritesTheTokenAndKeepsTheOtherKeys()
    {
        // The nested Socket.Port checks that writing Token leaves the other keys, nested objects
        // included, unchanged.
        File.WriteAllText("appsettings.json", """{"Token":"old","Identifier":"abc","Socket":{"Port":8020}}""");

        Assert.True(Handler.SetToken("novo-token"));

        var json = JsonDocument.Parse(File.ReadAllText("appsettings.json")).RootElement;
        Assert.Equal("novo-token", json.GetProperty("Token").GetString());
        Assert.Equal("abc", json.GetProperty("Identifier").GetString());
        Assert.Equal(8020, json.GetProperty("Socket").GetProperty("Port").GetInt32());
    }

    [Fact]
    public void SetToken_WithoutConfigurationFile_PrintsTheError()
    {
        // Console output goes to a StringWriter so the printed error can be searched, and the
        // finally restores the real writer even if the assert throws.
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            // The fresh folder has no appsettings.json, so this call has no file to update.
            Assert.False(Handler.SetToken("novo-token"));
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.Contains("[ERRO] O arquivo de configuração não existe", output.ToString());
    }

    [Theory]
    [InlineData("meu-token\n", "[SUCESSO]Token atualizado!")]
    [InlineData("\n", "[ERRO] Token inválido")]
    public void Program_AsksForTheTokenInATerminal(string typed, string expected)
    {
        // Token starts empty, so a typed token found in the file afterwards can only come from
        // this run.
        File.WriteAllText("appsettings.json", """{"Token":"","Identifier":"abc"}""");
        var output = RunInTerminal(typed);
        Assert.Contains(expected, output);
        // For the "\n" case Trim() gives "", so only the error text is checked and the file is not
        // read.
        if (typed.Trim() != "")
            Assert.Contains("meu-token", File.ReadAllText("appsettings.json"));
    }

    // Console.ReadKey needs a terminal: `script` gives the program a pseudo-terminal.
    private string RunInTerminal(string typed)
    {
        var dll = typeof(Handler).Assembly.Location;
        // `script -q -e -c` runs the command quietly on a pseudo-terminal and returns its exit
        // code, with the typescript sent to /dev/null.
        var info = new ProcessStartInfo("script", ["-qec", $"dotnet \"{dll}\"", "/dev/null"])
        {
            WorkingDirectory = _folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(info)!;
        // The key after the line answers the final "Clique em qualquer tecla".
        process.StandardInput.Write(typed + "x");
        // Closing stdin gives the child end-of-file, so it cannot keep waiting for more keys.
        process.StandardInput.Close();
        // ReadToEnd returns once the output is closed, and WaitForExit then waits at most 20
        // seconds for the process to end.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(20000);
        return output;
    }
}
