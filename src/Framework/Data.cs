/*
 * Turns a mapper key into one scalar query result. DbContext asks IMapperProvider for the SQL
 * text, and MapperProvider reads that text from disk on every call. DbContext then opens a fresh
 * PostgreSQL connection, runs the text through Dapper and returns the first column of the first
 * row.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using CYTANIX.PF.Abstractions.Entity;
using CYTANIX.PF.Utilities;

namespace CYTANIX.DO.Abstractions.Interfaces
{
    /// <summary>
    /// 按 mapper 键取 SQL
    /// </summary>
    public interface IMapperProvider
    {
        string GetMapper(PFGlobalParameter pgp, string mapperKey, bool cache);
    }

    public interface IDbContext
    {
        T ExecuteScalar<T>(PFGlobalParameter pgp, string mapperKey, object param);
    }

    /// <summary>
    /// SQL 在 Config/Mapper/{key}.sql，没有时抛出异常
    /// </summary>
    public class MapperProvider : IMapperProvider
    {
        public string GetMapper(PFGlobalParameter pgp, string mapperKey, bool cache)
        {
            var path = $"~/Config/Mapper/{mapperKey}.sql";
            if (!FileUtil.ExistsFilesByVirPath(path))
            {
                throw new KeyNotFoundException($"mapper【{mapperKey}】不存在");
            }
            return FileUtil.ReadFileAndContentByVirUrl(path, "UTF8");
        }
    }

    /// <summary>
    /// PostgreSQL（连接串 ConnectionStrings:Default），参数按名称传入
    /// </summary>
    public class DbContext(IConfiguration config, IMapperProvider mapperProvider) : IDbContext
    {
        public T ExecuteScalar<T>(PFGlobalParameter pgp, string mapperKey, object param)
        {
            using var connection = new NpgsqlConnection(config.GetConnectionString("Default"));
            // Dapper binds the properties of param to the matching @name parameters in the SQL,
            // and the connection is disposed when the method returns, so nothing is held between
            // calls.
            return connection.ExecuteScalar<T>(mapperProvider.GetMapper(pgp, mapperKey, true), param);
        }
    }
}
