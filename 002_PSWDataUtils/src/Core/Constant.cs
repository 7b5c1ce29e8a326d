namespace PSWCore
{
    public static class Constant
    {
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Arquivo onde o serviço grava (formato pt-BR) a última vez em que esteve ativo
        /// </summary>
        public static readonly string SERVICE_STATUS_FILE = Path.Combine(AppContext.BaseDirectory, "service-status.txt");

        /// <summary>
        /// Intervalo do orquestrador de tarefas, em milissegundos
        /// </summary>
        public const int ORCHESTRATION_INTERVAL = 30000;
    }
}
