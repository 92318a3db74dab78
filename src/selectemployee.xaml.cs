/*
 * Builds a two-step picker for choosing an employee to enrol. The constructor fills the department
 * picker from the rows in App.m_szEmployees and preselects the saved "Department" preference. A
 * department change refills the employee picker and a parallel list of first-column values. Login
 * checks both pickers and passes the chosen employee's value to App.ip.Enrol before leaving the
 * page.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ClockWithPhoto.Views;

public partial class selectemployee : ContentPage
{
    public selectemployee()
    {
        InitializeComponent();
        BrandPage();
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        if(App.m_szEmployees != null)
        {
            cbDepartments.Items.Clear();
            cbDepartments.Items.Add("<Select Department>");
            cbDepartments.SelectedIndex = 0;

            string[][] szRows = App.mp.getReturnedRows(App.m_szEmployees);

            // Index 0 holds the placeholder, so the first added department sits at 1; this counter
            // tracks each new entry's index so the saved department can be reselected.
            int nIndex = 1;
            string szDepartment = "";
            if (Microsoft.Maui.Storage.Preferences.ContainsKey("Department") == true)
                szDepartment = Microsoft.Maui.Storage.Preferences.Get("Department", "");
            string szLastDepartment = "";
            foreach (string[] row in szRows)
            {
                // Each row is compared only with the row before it, so a department is added once
                // per consecutive run; rows in A, A, B give placeholder, A, B.
                if(szLastDepartment != row[2])
                {
                    cbDepartments.Items.Add(row[2]);
                    if (szDepartment == row[2])
                        cbDepartments.SelectedIndex = nIndex;
                    nIndex++;
                }
                szLastDepartment = row[2];
            }
        }
    }
    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        btnLogin.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnLogin.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);
    }
    void Back_Tapped(object sender, EventArgs e)
    {
        Navigation.PopAsync();
    }
    async void Login_Tapped(object sender, EventArgs e)
    {
        // Index 0 is the placeholder, so this test rejects both no selection (-1) and the
        // placeholder.
        if (cbDepartments.SelectedIndex <= 0)
        {
            await DisplayAlert("Clocking", "Please select a department", "Close");
            return;
        }
        if (cbEmployees.SelectedIndex <= 0)
        {
            await DisplayAlert("Clocking", "Please select an employee", "Close");
            return;
        }
        // The picker index selects the matching first-column value from the parallel list.
        App.ip.Enrol(selectedEmployees[cbEmployees.SelectedIndex]);
        Navigation.PopAsync();
    }

    void cbDepartments_SelectedIndexChanged(object sender, EventArgs e)
    {
        if(App.m_szEmployees != null)
        {
            cbEmployees.Items.Clear();
            cbEmployees.Items.Add("<Select Employee>");
            cbEmployees.SelectedIndex = 0;

            selectedEmployees.Clear();
            // The "-1" entry mirrors the picker placeholder, so picker index n maps to
            // selectedEmployees[n].
            selectedEmployees.Add("-1");

            szEmployeeRows = App.mp.getReturnedRows(App.m_szEmployees);

            string szDepartment = cbDepartments.Items[cbDepartments.SelectedIndex];
            foreach (string[] row in szEmployeeRows)
            {
                // Column 2 is matched against the department, column 1 is shown and column 0 is
                // stored.
                if (szDepartment == row[2])
                {
                    cbEmployees.Items.Add(row[1]);
                    selectedEmployees.Add(row[0]);
                }
            }
        }
    }
    string[][] szEmployeeRows;
    string[][] szClientRows;
    List<string> selectedEmployees = new List<string>();
    List<string> selectedClients = new List<string>();
}
