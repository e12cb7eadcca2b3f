namespace StopList
{
    /// <summary>
    /// Конфигурация отправки событий стоп-листа на backend (MAX relay).
    /// </summary>
    public class MaxRelayConfig
    {
        /// <summary>
        /// Включена ли отправка в MAX relay.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Базовый URL backend (например https://example.com/iiko).
        /// </summary>
        public string BackendUrl { get; set; } = "";

        /// <summary>
        /// API ключ сервера для передачи в заголовке X-API-Key.
        /// </summary>
        public string ApiKey { get; set; } = "";

        /// <summary>
        /// Идентификатор/адрес торгового объекта, который получает backend.
        /// </summary>
        public string ServerAddress { get; set; } = "";

        /// <summary>
        /// Таймаут выполнения HTTP-запроса в миллисекундах.
        /// </summary>
        public int TimeoutMs { get; set; } = 15000;
    }
}
