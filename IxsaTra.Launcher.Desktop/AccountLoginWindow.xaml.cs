/*
 * The admin's browser sign-in: starts the request, shows the display code, opens the browser and
 * waits. DialogResult is true only for a launcher admin; closing the dialog cancels the request.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace IxsaTra.Launcher.Desktop;

public partial class AccountLoginWindow : Window
{
    private readonly CancellationTokenSource cancel = new();
    private bool closed;
    public AccountLoginWindow(AccountAdmin admin)
    {
        InitializeComponent();
        Loaded += async (_, _) => await SignIn(admin);
        Closed += (_, _) => { closed = true; cancel.Cancel(); };
    }
    private async Task SignIn(AccountAdmin admin)
    {
        try
        {
            Status.Text = "Создание запроса входа…";
            var request = await admin.Start(cancel.Token);
            Code.Text = request.DisplayCode;
            Process.Start(new ProcessStartInfo(request.BrowserUrl) { UseShellExecute = true });
            Status.Text = "Ожидание подтверждения в браузере…";
            var result = await admin.Wait(request, cancel.Token);
            if (closed) return;
            if (result.LauncherAdmin) DialogResult = true;
            else Status.Text = $"Аккаунт {result.Email} не является администратором лаунчера.";
        }
        catch (OperationCanceledException) when (closed) { }
        catch (Exception e) { if (!closed) Status.Text = "Ошибка: " + e.Message; }
    }
}
