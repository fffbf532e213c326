/*
 * Holds one FTP connection profile that Newtonsoft.Json serializes and that UI bindings observe
 * through INotifyPropertyChanged. Properties marked JsonIgnore hold plain values and never reach
 * the JSON. Id, Name, the Encrypted* strings and the UseTls, Passive and IsAuto flags are written.
 * Setters on the bindable properties raise PropertyChanged so bound views refresh.
 */
using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.ComponentModel;

namespace FTPit.Models;

public class FtpProfile : INotifyPropertyChanged
{
    private string _name = "Default";
    private string _ftpHost;
    private int _ftpPort;
    private string _ftpUsername;
    private string _defaultRemotePath;

    public FtpProfile()
    {
        // The "N" format gives 32 hex digits with no hyphens. On load, Newtonsoft runs this
        // constructor first and then replaces Id with the stored value, if there is one.
        Id = Guid.NewGuid().ToString("N");
        Name = "Default";
        FtpPort = 21;
        Passive = true;
        UseTls = false;
        DefaultRemotePath = "/";
        IsAuto = false;
    }
    public string Id { get; set; }

    public string Name
    {
        get { return _name; }
        set
        {
            // Because of this equality check, the constructor's Name assignment raises nothing,
            // since the field already holds "Default".
            if (_name == value) return;
            _name = value;
            OnPropertyChanged("Name");
        }
    }
    
    public string EncryptedHost { get; set; }
    public string EncryptedPort { get; set; }

    [JsonIgnore]
    public string Username { get; set; }
    public string EncryptedUsername { get; set; }
    public string EncryptedPassword { get; set; }

    public bool UseTls { get; set; }
    public bool Passive { get; set; }
    public string EncryptedDefaultRemotePath { get; set; }

    [JsonIgnore]
    public string FtpHost 
    { 
        get => _ftpHost;
        set 
        {
            // Unlike Name and IsAuto, this setter raises PropertyChanged even when the value is
            // unchanged.
            _ftpHost = value;
            OnPropertyChanged(nameof(FtpHost));
        }
    }
    
    [JsonIgnore]
    public int FtpPort 
    { 
        get => _ftpPort;
        set 
        {
            _ftpPort = value;
            OnPropertyChanged(nameof(FtpPort));
        }
    }
    
    [JsonIgnore]
    public string FtpUsername 
    { 
        get => _ftpUsername;
        set 
        {
            _ftpUsername = value;
            OnPropertyChanged(nameof(FtpUsername));
        }
    }
    
    [JsonIgnore]
    public string DefaultRemotePath 
    { 
        get => _defaultRemotePath;
        set 
        {
            _defaultRemotePath = value;
            OnPropertyChanged(nameof(DefaultRemotePath));
        }
    }

    private bool _isAuto;
    public bool IsAuto
    {
        get => _isAuto;
        set
        {
            if (_isAuto != value)
            {
                _isAuto = value;
                OnPropertyChanged(nameof(IsAuto));
            }
        }
    }
    
    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
        // With no subscribers, the null-conditional call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
