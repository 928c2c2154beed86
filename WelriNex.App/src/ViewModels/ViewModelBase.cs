using CommunityToolkit.Mvvm.ComponentModel;

namespace WelriNex.App.ViewModels;

/// <summary>Base das páginas; o <see cref="ViewLocator"/> acha a view de cada uma pelo nome.</summary>
public abstract class ViewModelBase : ObservableObject
{
}

/// <summary>Página que sabe quando entra e sai da tela (para ligar e desligar leituras).</summary>
public interface IActivatablePage
{
    void Activate();
    void Deactivate();
}

/// <summary>Estado de uma etapa na lista do scan.</summary>
public enum StepState
{
    Pending,
    Running,
    Done,
}
