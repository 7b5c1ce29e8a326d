/*
 * Sets the top-level "Token" entry of appsettings.json, resolved against the current working
 * directory, to the given value and rewrites the file indented; on any error it prints the message
 * and returns false instead of throwing.
 */
namespace PSWToken
{
    public static class Handler
    {
        public static bool SetToken(string token)
        {
            try
            {
                string filePath = "appsettings.json";

                if (!File.Exists(filePath)) 
                {
                    throw new Exception("O arquivo de configuração não existe");
                }

                // Other entries come back as JsonElement values, which serialize unchanged; a file
                // holding only the JSON literal null gives null here.
                var configObject = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(filePath));

                if (configObject != null)
                {
                    configObject["Token"] = token;

                    string newJson = System.Text.Json.JsonSerializer.Serialize(configObject, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

                    File.WriteAllText(filePath, newJson);

                    return true;
                }
                else
                {
                    throw new Exception("Não foi possível atribuir o token ao arquivo de configuração");
                }
            }
            catch (Exception ex)
            {
                // A missing file, invalid JSON and I/O errors all end here.
                Console.WriteLine("");
                Console.WriteLine("[ERRO] " + ex.Message);
                return false;
            }
        }
    }
}
