/*
 * Editable pricing band for a supplier and marketplace. A null UpperCost marks the open-ended top
 * band. UpperCost, Multiplier, IsUnlimited and ValidationError raise PropertyChanged so a bound
 * view can refresh. The NotMapped members live only in memory.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace Alritix.Lite.Core.Models;

public sealed class PriceRule : INotifyPropertyChanged
{
    private decimal? _upperCost;
    private decimal _multiplier = 1;
    private bool _isUnlimited;
    /// <summary>
    /// New rules target Ozon by default, and the Marketplace setter raises no notification.
    /// </summary>
    private string _marketplace = MarketplaceCodes.Ozon;
    private string? _validationError;

    public long Id { get; set; }
    public long SupplierId { get; set; }
    public string Marketplace { get => _marketplace; set => _marketplace = value; }

    /// <summary>NULL means infinity.</summary>
    public decimal? UpperCost
    {
        get => _upperCost;
        set
        {
            // Equal values return early, so no redundant notification fires.
            if (_upperCost == value)
            {
                return;
            }

            _upperCost = value;
            OnPropertyChanged();
        }
    }

    public decimal Multiplier
    {
        get => _multiplier;
        set
        {
            if (_multiplier == value)
            {
                return;
            }

            _multiplier = value;
            OnPropertyChanged();
        }
    }

    public int SortOrder { get; set; }

    [NotMapped]
    public bool IsUnlimited
    {
        get => _isUnlimited;
        set
        {
            if (_isUnlimited == value)
            {
                return;
            }

            _isUnlimited = value;
            // Setting the rule to unlimited clears UpperCost through its setter, which raises its
            // own notification. Turning unlimited off leaves UpperCost null until it is set again.
            if (value)
            {
                UpperCost = null;
            }

            OnPropertyChanged();
            // CanDelete is computed from IsUnlimited, so its change must be announced by hand.
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    [NotMapped]
    public bool CanDelete => !IsUnlimited;

    [NotMapped]
    public string? ValidationError
    {
        get => _validationError;
        set
        {
            if (_validationError == value)
            {
                return;
            }

            _validationError = value;
            OnPropertyChanged();
            // HasValidationError is computed from ValidationError, so it is announced here as
            // well.
            OnPropertyChanged(nameof(HasValidationError));
        }
    }

    [NotMapped]
    public bool HasValidationError => !string.IsNullOrWhiteSpace(ValidationError);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
