namespace CYTANIX.PF.Abstractions.Interfaces
{
    /// <summary>
    /// 业务服务标记
    /// </summary>
    public interface IService
    {
    }

    /// <summary>
    /// 实体标记
    /// </summary>
    public interface IEntity
    {
    }

    /// <summary>
    /// 文件与图片服务
    /// </summary>
    public interface IFileAndImage
    {
    }

    /// <summary>
    /// 缓存
    /// </summary>
    public interface ICache
    {
        T Get<T>(string key);

        void Set<T>(string key, T value, DateTime expire, bool sliding = false);

        void Remove(string key);
    }

    /// <summary>
    /// 数据结果缓存，取出的是副本
    /// </summary>
    public interface IDataResultCache
    {
        T Get<T>(string key);

        void Set<T>(string key, T value, DateTimeOffset expire);
    }
}

namespace CYTANIX.PF.Utilities.Services
{
    /// <summary>
    /// 文件与图片服务（OcrController 注入，尚无调用）
    /// </summary>
    public class FileAndImage : CYTANIX.PF.Abstractions.Interfaces.IFileAndImage
    {
    }
}
