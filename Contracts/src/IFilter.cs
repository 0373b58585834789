namespace Contracts
{
    // Интерфейс фильтра.
    public interface IFilter
    {
        /// <summary>
        /// Выполнить перед первой загрузкой данных
        /// </summary>
        /// <param name="s">Хранилище</param>
        void Start(IStorage s);

        /// <summary>
        /// Оценка, насколько хорошо фильтр загрузит файл
        /// </summary>
        /// <param name="p">Файл, описанный в классе FileProbe</param>
        /// <returns>Сила отклика: больше -- лучше</returns>
        double Feel(FileProbe p);

        /// <summary>
        /// Метод для фильтра, в котором будет прописана загрузка файла
        /// </summary>
        /// <param name="p">Файл, описанный в классе FileProbe</param>
        /// <param name="s">Место, куда необходимо записать результат</param>
        /// <returns>Результат операции</returns>
        bool Load(FileProbe p, IStorage s);
    }
}
