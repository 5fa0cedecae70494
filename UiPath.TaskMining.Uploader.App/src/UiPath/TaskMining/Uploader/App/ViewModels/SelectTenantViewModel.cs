/*
 * Lets a signed-in user choose a tenant of their organization before uploading. Each navigation to
 * the view runs InitializeAsync: it reads the user's name and email from the shared AppStore. It
 * then asks the discovery service for the organization's tenants, keeps the enabled ones and
 * pre-selects one. Every change to SelectedTenant recomputes the status texts and
 * ValidTenantSelected through UpdateStateForSelectedTenant. The select command stores the chosen
 * tenant and opens the upload view, while sign-out clears the stored authority and returns to the
 * login view.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using TaskMining.Portal.Client.Discovery;
using TaskMining.Portal.Client.Discovery.Models;
using UiPath.Portal.Client.Core;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.Core.Exceptions;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Commands;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.Models;
using UiPath.TaskMining.Uploader.App.Views;

namespace UiPath.TaskMining.Uploader.App.ViewModels
{
    public class SelectTenantViewModel : AppViewModel
    {
        private readonly ILogger<SelectTenantViewModel> _logger;

        private IReadOnlyCollection<TenantModel> _tenants;
        private TenantModel _selectedTenant;
        private string _taskMiningStatus;
        private string _aiFabricStatus;
        private bool _validTenantSelected;
        private ViewModelState _state;
        private string _userName;
        private string _email;
        /// <summary>
        /// Kept so that InitializeAsync reads the "Endpoints" section again on each run, rather
        /// than reusing the copy the base constructor received.
        /// </summary>
        private IConfiguration _config;

        public SelectTenantViewModel(
            AppStore store,
            IConfiguration config,
            IAppNavigation navigation,
            ILogger<SelectTenantViewModel> logger)
            : base(store, config.GetSection("Endpoints").Get<EnvironmentConfig>(), navigation)
        {
            _logger = logger;
            _config = config;

            // Filled here so the header shows values at once; InitializeAsync reads them again on
            // every navigation, so they follow whatever authority the store holds at that time.
            UserName = store.Authority.UserName;
            Email = store.Authority.Email;

            SelectTenantCommand = new DelegateCommand(ExecuteSelectTenant);
            SignOutCommand = new DelegateCommand(ExecuteSignOutCommand);

        }
        public ICommand SelectTenantCommand { get; }

        public ICommand SignOutCommand { get; }

        public ViewModelState State
        {
            get { return _state; }
            set
            {
                _state = value;
                RaisePropertyChanged(nameof(State));
            }
        }

        public IReadOnlyCollection<TenantModel> Tenants
        {
            get { return _tenants; }
            private set
            {
                _tenants = value;
                RaisePropertyChanged(nameof(Tenants));
            }
        }

        public TenantModel SelectedTenant
        {
            get { return _selectedTenant; }
            // The status fields are updated before SelectedTenant's own change is raised, so
            // bindings see matching statuses. Setting null only clears ValidTenantSelected;
            // TaskMiningStatus and AiFabricStatus keep their previous text.
            set
            {
                _selectedTenant = value;
                UpdateStateForSelectedTenant();
                RaisePropertyChanged(nameof(SelectedTenant));
            }
        }

        public string UserName
        {
            get => _userName;
            private set
            {
                _userName = value;
                RaisePropertyChanged(nameof(UserName));
            }
        }

        public string Email
        {
            get => _email;
            private set
            {
                _email = value;
                RaisePropertyChanged(nameof(Email));
            }
        }

        public string TaskMiningStatus
        {
            get { return _taskMiningStatus; }
            set
            {
                _taskMiningStatus = value;
                RaisePropertyChanged(nameof(TaskMiningStatus));
            }
        }

        public string AiFabricStatus
        {
            get { return _aiFabricStatus; }
            set
            {
                _aiFabricStatus = value;
                RaisePropertyChanged(nameof(AiFabricStatus));
            }
        }

        public bool ValidTenantSelected
        {
            get { return _validTenantSelected; }
            set
            {
                _validTenantSelected = value;
                RaisePropertyChanged(nameof(ValidTenantSelected));
            }
        }

        /// <summary>
        /// Navigation entry point. It passes no context, and InitializeAsync ignores its context
        /// argument anyway.
        /// </summary>
        public Task OnNavigatedToAsync()
        {
            return InitializeAsync();
        }

        public override async Task InitializeAsync(object context = null)
        {
            _logger.LogInformation("Initializing select tenant model...");

            try
            {
                UserName = Store.Authority.UserName;
                Email = Store.Authority.Email;

                var environment = _config.GetSection("Endpoints").Get<EnvironmentConfig>();

                _logger.LogInformation($"Using {environment.OrganizationService} as organization service endpoint...");
                var organization = Store.Authority.Organization;

                _logger.LogInformation($"Using organization \"{organization.LogicalName}\"...");
                var tenants = await FetchTenantsInfoAsync(
                    organization,
                    environment.DiscoveryService);

                _logger.LogInformation("Building map of tenant services...");

                // Must be assigned before SelectSuggestedTenant runs, because that method reads
                // Tenants and returns early while it is null.
                Tenants = tenants.ToList();

                SelectSuggestedTenant();
            }
            catch(Exception e)
            {
                // The message is published for the view and the exception is rethrown, so the
                // caller still observes the failure.
                ErrorMessage = $"Failed to fetch tenants, error details: {e.Message}";
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the view leaves its loading state even when
                // no tenants could be fetched.
                Ready = true;
            }
        }

        /// <summary>
        /// Makes one service-discovery call, then one tenant-info call per tenant, awaited one
        /// after another. The cost therefore grows with the number of tenants. Any failure aborts
        /// the whole list.
        /// </summary>
        private async Task<List<TenantModel>> FetchTenantsInfoAsync(
            OrganizationInfo organization,
            string discoveryService)
        {
            _logger.LogInformation($"Fetching list of tenant services for org {organization.LogicalName}...");

            try
            {
                // The portal authority is built from the store's shared HTTP handler and the
                // organization's logical name, so requests go out under the signed-in session for
                // that organization.
                var authority = new PortalAuthority(Store.HttpHandler, organization.LogicalName);
                var discoveryConfig = new DiscoveryEndpoints(discoveryService);

                var client = new DiscoveryClient(authority, discoveryConfig);
                var discoveryBaseUrl = new Uri(discoveryConfig.BaseUri);

                // After this await the method may resume off the original context. From here on it
                // only builds a local list and touches no bound properties.
                var discoveryResult = await client.Discovery.GetServiceDiscoveryAsync().ConfigureAwait(false);

                var tenantServices = new List<TenantModel>();

                foreach (var tenant in discoveryResult.Tenants)
                {
                    var discoveryRelativeUri = discoveryBaseUrl.MakeRelativeUri(new Uri(tenant.Value.TenantUrl));

                    var tenantInfoResult = await client.Discovery.GetTenantInfoAsync(discoveryRelativeUri.ToString());

                    // A null status yields null here, which differs from "enabled", so tenants
                    // without a status are skipped. As a result, IsActive below is true for every
                    // tenant that reaches it.
                    if (tenantInfoResult.Status?.ToLower() != "enabled")
                    {
                        continue;
                    }

                    // Service types are compared case-insensitively, so "TaskMining" and
                    // "taskmining" both set TaskMiningEnabled. A tenant with no service instances
                    // gets both flags false.
                    tenantServices.Add(new TenantModel
                    {
                        Id = tenantInfoResult.Id,
                        Name = tenantInfoResult.Name,
                        LogicalName = tenantInfoResult.LogicalName,
                        TaskMiningEnabled = tenantInfoResult.TenantServiceInstances.Any(x =>
                            StringComparer.OrdinalIgnoreCase.Equals(x.ServiceType, "taskmining")),
                        AiFabricEnabled = tenantInfoResult.TenantServiceInstances.Any(x =>
                            StringComparer.OrdinalIgnoreCase.Equals(x.ServiceType, "aifabric")),
                        IsActive = StringComparer.OrdinalIgnoreCase.Equals(tenantInfoResult.Status, "Enabled")
                    });
                }

                return tenantServices;
            }
            catch (ApiRequestException e)
            {
                // Only API failures log the HTTP status and response body. Both catch blocks wrap
                // the error in an AppException with the same message, keeping the cause as the
                // inner exception.
                var message = $"Failed fetching list of services per tenant;\n" +
                              $"HTTP Code: {e.Response.StatusCode};\n" +
                              $"Response: {e.Response?.ContentString}";
                _logger.LogError(e, message);
                throw new AppException($"Failed fetching list of services per tenant", e);
            }
            catch (Exception e)
            {
                throw new AppException($"Failed fetching list of services per tenant", e);
            }
        }

        /// <summary>
        /// A stored tenant preference takes priority. If a stored tenant exists but is not in the
        /// fetched list, nothing is selected here. Without a stored tenant, the first tenant that
        /// is active and has both services enabled is chosen. If none qualifies, the whole list is
        /// logged as JSON instead.
        /// </summary>
        private void SelectSuggestedTenant()
        {
            if (Tenants == null)
            {
                return;
            }

            var storedTenant = Store.Authority.Tenant;

            if (storedTenant != null)
            {
                // Tenants are matched by Id only; the logical name is used just for the log
                // message.
                var selectedTenantModel = Tenants.FirstOrDefault(x => x.Id == storedTenant.Id);

                if (selectedTenantModel != null)
                {
                    _logger.LogInformation($"Pre-selecting tenant {selectedTenantModel.Name}, as it is stored in the preferences.");
                    SelectedTenant = selectedTenantModel;
                }
                else
                {
                    _logger.LogInformation($"Not able to match tenant {storedTenant.LogicalName} falling back to default selection.");
                }
            }
            else
            {
                // List order decides ties. If several tenants qualify, the earliest one returned
                // by discovery wins.
                var firstValidTenant = Tenants.FirstOrDefault(x => x.IsActive
                                                                   && x.TaskMiningEnabled && x.AiFabricEnabled);

                if (firstValidTenant != null)
                {
                    _logger.LogInformation($"Pre-selecting tenant {firstValidTenant.Name}, as it matches the criteria for valid tenant.");
                    SelectedTenant = firstValidTenant;
                }
                else
                {
                    _logger.LogWarning("No tenant has been preselected, as those don't match tenant eligibility criteria");
                    _logger.LogInformation(JsonConvert.SerializeObject(Tenants));
                }
            }
        }

        /// <summary>
        /// The tenant's IsActive flag is not checked here. Validity depends only on the two service
        /// flags. For example, Task Mining enabled with AI Center disabled gives
        /// ValidTenantSelected false.
        /// </summary>
        private void UpdateStateForSelectedTenant()
        {
            if (SelectedTenant == null)
            {
                ValidTenantSelected = false;
                return;
            }

            TaskMiningStatus = SelectedTenant.TaskMiningEnabled
                ? $"Task Mining is enabled for tenant {SelectedTenant.Name}"
                : $"Task Mining is disabled for tenant {SelectedTenant.Name}";

            AiFabricStatus = SelectedTenant.AiFabricEnabled
                ? $"AI Center is enabled for tenant {SelectedTenant.Name}"
                : $"AI Center is disabled for tenant {SelectedTenant.Name}";

            ValidTenantSelected = SelectedTenant.TaskMiningEnabled && SelectedTenant.AiFabricEnabled;
        }

        /// <summary>
        /// SelectedTenant must be set before this runs, since its Id is read directly. Only Id and
        /// LogicalName are passed to the store; the service flags are not.
        /// </summary>
        private void ExecuteSelectTenant(object obj)
        {
            var selectedTenant = new TenantInfo
            {
                Id = SelectedTenant.Id,
                LogicalName = SelectedTenant.LogicalName
            };

            _logger.LogInformation($"Tenant \"{selectedTenant.LogicalName}\" ({selectedTenant.Id}) has been selected");

            Store.UseTenant(selectedTenant);
            // If no navigation service is available, the tenant is still stored but the view does
            // not change.
            NavigationService?.Navigate<StartUploadView>();
        }

        private void ExecuteSignOutCommand(object obj)
        {
            _logger.LogInformation("Executing log out...");

            // The authority is cleared before navigating, so the login view starts without the
            // previous user's session in the store.
            Store.UseAuthority(null);
            NavigationService?.Navigate<LoginView>();
        }
    }
}
