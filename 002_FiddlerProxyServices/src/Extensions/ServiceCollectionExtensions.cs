/*
 * Registers the proxy services in a dependency injection container as singletons that are built
 * eagerly at registration time. AddProxyServices resolves IFiddlerProxyManager from a provider
 * built over the collection so far, so AddFiddlerProxyManager must be called before it. The
 * regular, HTTP reverse and HTTPS reverse services then all share that one manager instance.
 * AddCertificateProvider registers the certificate provider held by CertMaker.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Fiddler.ProxyServices.Interfaces;
using Fiddler.ProxyServices.Settings;
using Fiddler.ProxyServices.FiddlerProxyManager;

namespace Fiddler.ProxyServices.Extensions
{
    public static class ServiceCollectionExtensions
    {
        [Obsolete("Please use CertMaker static methods and do not reference the certificate provider directly in order to avoid OS specific implementation details, which are part of the platform extensions classes.")]
        public static IServiceCollection AddCertificateProvider(this IServiceCollection services)
        {
            // EnsureReady comes first so that CertMaker.oCertProvider is set before it is cast;
            // the cast throws if the provider does not implement ICertificateProvider5.
            CertMaker.EnsureReady();
            ICertificateProvider5 certificateProvider = (ICertificateProvider5)CertMaker.oCertProvider;
            services.AddSingleton<ICertificateProvider5>(certificateProvider);
            return services;
        }

        public static IServiceCollection AddFiddlerProxyManager(this IServiceCollection services)
        {
            IFiddlerProxyManager fiddlerSystemProxyRegistrationManager = new FiddlerProxyManager.FiddlerProxyManager();
            services.AddSingleton<IFiddlerProxyManager>(fiddlerSystemProxyRegistrationManager);
            return services;
        }

        public static IServiceCollection AddProxyServices(this IServiceCollection services)
        {
            // The provider built here is used only to fetch the manager, and the three services
            // below receive that instance directly.
            IServiceProvider serviceProvider =
                services.BuildServiceProvider();

            IFiddlerProxyManager fiddlerSystemProxyRegistrationManager =
                serviceProvider.GetRequiredService<IFiddlerProxyManager>();

            services.AddSingleton<IProxyService<ProxyStartSettings>>(new ProxyService(fiddlerSystemProxyRegistrationManager));
            services.AddSingleton<IProxyService<HttpReverseProxyStartSettings>>(new HttpReverseProxyService<HttpReverseProxyStartSettings>(fiddlerSystemProxyRegistrationManager));
            services.AddSingleton<IProxyService<HttpsReverseProxyStartSettings>>(new HttpsReverseProxyService(fiddlerSystemProxyRegistrationManager));
            return services;
        }
    }
}
