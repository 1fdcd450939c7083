/*
 * Builds the application's shared services once at startup and registers each instance in the
 * TinyIoC container so that other code can resolve it. Construction order follows the
 * dependencies. The DSPersistence object comes first and is passed into the repositories and
 * content services, and these in turn feed the document, content, sync and update services. The
 * cloud service and the data manager are created here and handed to their consumers but are not
 * registered themselves.
 */
using CommonLibrary.Network;

using DSWebAppFramework.Common;

using FastFAR.Core;
using FastFAR.Core.Persistence;
using FastFAR.Core.Repositories;
using FastFAR.Core.Services;
using FastFAR.Core.Services.Content;
using FastFAR.Core.Services.Update;
using FastFAR.Core.Unlock;

using System.Net;

namespace FastFAR.Common.Desktop.Helpers
{
    public class ApplicationHelper
    {
        /// <summary>
        /// Must run before any code resolves these types, such as UpdatesView resolving
        /// UpdateService. The ServicePointManager settings are process-wide, so they apply to every
        /// later ServicePoint-based request.
        /// </summary>
        public void StartUp()
        {
            //Tell the ServiceManager to use the 'Expect100Continue' header and the latest TLS version.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //ApplicationData as a configured instance of ApplicationDataImplementation.
            var applicationData = new ApplicationDataImplementation();
            // Registered under ApplicationData, so callers resolving that abstraction get this
            // same instance, which is also passed directly to later constructors.
            TinyIoC.TinyIoCContainer.Current.Register<ApplicationData, ApplicationDataImplementation>(applicationData);

            //Reachability
            var reachability = new ReachabilityImplementation();
            TinyIoC.TinyIoCContainer.Current.Register<Reachability, ReachabilityImplementation>(reachability);

            //Persistence
            var dsPersistence = new FastFAR.Core.Persistence.DSPersistence();
            // One DSPersistence instance is shared by the repositories and most services below, so
            // they all work with the same object.
            TinyIoC.TinyIoCContainer.Current.Register<FastFAR.Core.Persistence.DSPersistence>(dsPersistence);

            //User settings
            var userSettingRepository = new UserSettingRepository(dsPersistence);
            TinyIoC.TinyIoCContainer.Current.Register<UserSettingRepository>(userSettingRepository);

            //Bookmarks
            var bookmarkRepository = new BookmarkRepository(dsPersistence);
            TinyIoC.TinyIoCContainer.Current.Register<BookmarkRepository>(bookmarkRepository);

            //Documents + XML
            var alContentService = new ALContentService(dsPersistence, applicationData);
            TinyIoC.TinyIoCContainer.Current.Register<ALContentService>(alContentService);
            // DocumentService takes the ALContentService built just above, so that service must be
            // created first.
            var documentService = new DocumentService(applicationData, dsPersistence, alContentService);
            TinyIoC.TinyIoCContainer.Current.Register<DocumentService>(documentService);

            //DataManager section
            var dataManager = new DataManager(applicationData, dsPersistence);
            // Connect runs before ContentService, SyncCloudService and UpdateService receive dataManager.
            dataManager.Connect();

            //Core Services
            var contentService = new ContentService(dsPersistence, applicationData, dataManager, userSettingRepository, bookmarkRepository, documentService);
            TinyIoC.TinyIoCContainer.Current.Register<ContentService>(contentService);            
            
            // Not registered: only the AccountService and SyncCloudService built here hold this
            // cloud service.
            var cloudService = new ApiCloudService(reachability, userSettingRepository);
            var accountService = new AccountService(cloudService);
            TinyIoC.TinyIoCContainer.Current.Register<AccountService>(accountService);

            // The validator gets the shared persistence object and is handed only to the sync
            // service.
            var userDbValidator = new Core.Persistence.Validation.UserDbValidator(dsPersistence);
            var syncService = new SyncCloudService(dataManager, applicationData, cloudService, userDbValidator);
            TinyIoC.TinyIoCContainer.Current.Register<SyncCloudService>(syncService);

            // Reuses the ContentService built above, so this must come after it.
            var updateService = new UpdateService(dataManager, userSettingRepository, contentService);
            TinyIoC.TinyIoCContainer.Current.Register<UpdateService>(updateService);

            //Unlock Service
            var unlockService = new UnlockService(new RegistryConfettiRepository());
            // Registered under IUnlockService so that consumers resolve the interface. It is given
            // a RegistryConfettiRepository rather than the shared persistence.
            TinyIoC.TinyIoCContainer.Current.Register<IUnlockService, UnlockService>(unlockService);
        }
    }
}
