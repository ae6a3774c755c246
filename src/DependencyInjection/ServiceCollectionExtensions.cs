/*
 * Registers MongoDatabase as the singleton IMongoDb and binds MongoDbOptions to the given
 * configuration delegate.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Moonlit.Data.DependencyInjection
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddMongoDB(
            this IServiceCollection services)
        {
            // The empty delegate sets nothing, so the connection settings must come from other
            // configuration or resolving IMongoDb throws.
            return AddMongoDB(services, x => { });

        }

        public static IServiceCollection AddMongoDB(
           this IServiceCollection services, Action<MongoDbOptions> options)
        {
            services.AddSingleton<IMongoDb, MongoDatabase>();
            services.Configure(options);
            return services;
        }
    }
}
