/*
 * Reads a token from the console and, when it is non-empty, has Handler.SetToken write it into the
 * configuration file, then waits for a key press.
 */
using PSWToken;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("Configurador de Token - Ponto System Web Worker");
        Console.WriteLine("");
        Console.WriteLine("Informe o token público:");
        string? token = Console.ReadLine();

        // Whitespace-only input passes this check; null comes from end of input.
        if (token != null && token != string.Empty)
        {
            bool success = Handler.SetToken(token);

            if (success)
            {
                Console.WriteLine("");
                Console.WriteLine("[SUCESSO]Token atualizado!");
            }

            Console.WriteLine("");
            Console.WriteLine("Clique em qualquer tecla para finalizar...");
            Console.ReadKey();
        }
        else
        {
            Console.WriteLine("[ERRO] Token inválido");
        }
    }
}
