using CommunityToolkit.Mvvm.ComponentModel;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;
using WelriNex.Core.Simulation;

namespace WelriNex.App.ViewModels;

/// <summary>Estado-raiz do app: inventário da máquina, último scan e navegação.</summary>
public sealed partial class AppState : ObservableObject
{
    public AppState(IHardwareProvider provider, ScanStore store)
    {
        Provider = provider;
        Store = store;
    }

    public IHardwareProvider Provider { get; }
    public ScanStore Store { get; }

    [ObservableProperty]
    public partial MachineInventory? Inventory { get; private set; }

    [ObservableProperty]
    public partial ScanResult? Scan { get; private set; }

    /// <summary>Medição imediatamente anterior à atual (para o delta de saúde).</summary>
    [ObservableProperty]
    public partial ScanResult? PreviousScan { get; private set; }

    [ObservableProperty]
    public partial bool IsScanning { get; set; }

    /// <summary>Mudança de tela: recebe o rótulo do item do menu superior.</summary>
    public Action<string>? Navigate { get; set; }

    /// <summary>
    /// Carrega o inventário e carrega ou cria o resultado da máquina.
    /// No modo simulado gera um resultado determinístico; em máquina real
    /// usa o registro persistido da máquina ou cria um resultado direto do inventário.
    /// Medição anterior (para o delta de saúde): em real é a penúltima medição já persistida.
    /// </summary>
    public async Task LoadAsync()
    {
        Inventory = await Provider.IdentifyAsync();
        if (Provider.IsSimulated)
        {
            // Simulated mode never reads the store and leaves PreviousScan as it was, so the
            // health delta has no saved baseline here.
            Scan = SimulatedHardwareProvider.SampleScan();
            return;
        }

        // The first matching run is taken as current and the second as previous, so this relies on
        // the order LoadAll returns.
        var runs = Store.LoadAll().Where(s => s.MachineName == Provider.Name).ToList();
        // With no saved run for this machine, an untested result is built from the inventory.
        Scan = runs.FirstOrDefault() ?? ScanResult.FromInventory(Inventory);
        PreviousScan = runs.Skip(1).FirstOrDefault();
    }

    /// <summary>
    /// Recarrega o inventário (hardware detectado),
    /// sem mexer num scan já testado — o refresh do dashboard não pode destruir um resultado
    /// que o usuário acabou de ver.
    /// </summary>
    public async Task RefreshInventoryAsync()
    {
        Inventory = await Provider.IdentifyAsync();
        // Não tocar num scan já concluído: um resultado que o
        // usuário acabou de ver nunca é destruído nem remontado.
        if (Scan is null || !Scan.IsTested)
        {
            Scan = ScanResult.FromInventory(Inventory);
        }
    }

    /// <summary>Scan concluído: vira o atual (o anterior vira base do delta de saúde).</summary>
    public void Complete(ScanResult result)
    {
        // Only a tested scan becomes the delta baseline; an untested inventory-only result leaves
        // the earlier baseline in place.
        PreviousScan = Scan?.IsTested == true ? Scan : PreviousScan;
        Scan = result;
        // Simulated results are never saved, so LoadAsync in real mode only sees real runs.
        if (!Provider.IsSimulated)
        {
            Store.Save(result);
        }
    }
}
