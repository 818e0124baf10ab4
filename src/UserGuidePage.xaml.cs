/*
 * A modal page that loads the guide into GuideLabel each time it appears and pops itself from
 * modal navigation when Close is clicked.
 */
using System;
using Microsoft.Maui.Controls;

namespace MissileCommand;

public partial class UserGuidePage : ContentPage
{
    public UserGuidePage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        GuideLabel.Text = await UserGuide.LoadTextAsync();
    }

    private async void OnCloseClicked(object sender, EventArgs e)
        => await Navigation.PopModalAsync();
}
