/*
 * Unit tests that pin the behaviour of the price calculator, the supplier and price-rule models,
 * the sync log display and the synchronization state. They run without a database or network.
 */
using Alritix.Lite.Core.Enums;
using Alritix.Lite.Core.Interfaces;
using Alritix.Lite.Core.Models;
using Alritix.Lite.Core.Services;
using Alritix.Lite.Infrastructure.Services;

namespace Alritix.Lite.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Listed out of SortOrder order: bounds of 300 and 400, plus a rule with a null bound and
    /// multiplier 2.
    /// </summary>
    private static readonly PriceRule[] Rules =
    [
        new() { UpperCost = null, Multiplier = 2m, SortOrder = 3 },
        new() { UpperCost = 300m, Multiplier = 4.5m, SortOrder = 1 },
        new() { UpperCost = 400m, Multiplier = 4.2m, SortOrder = 2 },
    ];

    [Fact]
    public void Calculator_picks_the_rule_by_cost_after_discount_and_rounds_up_to_nine()
    {
        var product = new Product { Id = 5, OfferId = "A-1", SupplierPrice = 400m, DiscountPercent = 10m, SupplierStock = 20 };

        var offer = new PriceRuleCalculator().Calculate(product, Rules, new GeneralSettings());

        Assert.Equal(360m, offer.CostPrice);
        Assert.Equal(4.2m, offer.Multiplier);
        Assert.Equal(1519m, offer.Price);
        Assert.Equal(offer.Price, offer.MinimumPrice);
        Assert.Equal(19, offer.Stock);
    }

    [Fact]
    public void Calculator_falls_back_to_the_unlimited_rule_and_keeps_reserve_and_cap()
    {
        var calculator = new PriceRuleCalculator();
        var settings = new GeneralSettings { StockReserve = 2, MaxStockToPublish = 50 };

        var expensive = calculator.Calculate(new Product { SupplierPrice = 1000m, SupplierStock = 500 }, Rules, settings);
        var scarce = calculator.Calculate(new Product { SupplierPrice = 1000m, SupplierStock = 1 }, Rules, settings);

        Assert.Equal(2m, expensive.Multiplier);
        Assert.Equal(1999m, expensive.Price);
        Assert.Equal(50, expensive.Stock);
        Assert.Equal(0, scarce.Stock);
        Assert.Throws<InvalidOperationException>(() => calculator.Calculate(
            new Product { SupplierPrice = 1000m, SupplierName = "Стопит" }, [new PriceRule { UpperCost = 300m }], settings));
    }

    [Fact]
    public void Supplier_shows_its_status_colour_and_clears_invalid_flags()
    {
        var supplier = new Supplier { IsNameInvalid = true, IsPriceColumnInvalid = true, LastStatus = "Успех: загружено (120 строк)" };
        Assert.Equal("Загружено (120 строк)", supplier.DisplayStatus);
        Assert.Equal("Green", supplier.StatusColor);

        supplier.Name = "Стопит";
        supplier.PriceColumn = "Цена";
        supplier.LastStatus = "Ошибка: нет файла";
        Assert.False(supplier.IsNameInvalid);
        Assert.False(supplier.IsPriceColumnInvalid);
        Assert.Equal("Ошибка", supplier.DisplayStatus);
        Assert.Equal("Red", supplier.StatusColor);

        supplier.IsEnabled = false;
        Assert.Equal("Gray", supplier.StatusColor);
    }

    [Fact]
    public void Price_rule_marks_the_unlimited_rule_and_its_validation_error()
    {
        var rule = new PriceRule { UpperCost = 300m };
        var changed = new List<string?>();
        rule.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        rule.IsUnlimited = true;
        rule.ValidationError = "Коэффициент должен быть больше нуля";

        Assert.Null(rule.UpperCost);
        Assert.False(rule.CanDelete);
        Assert.True(rule.HasValidationError);
        Assert.Contains(nameof(PriceRule.CanDelete), changed);
    }

    [Fact]
    public void Sync_log_shows_status_short_message_and_not_updated_count()
    {
        var log = new SyncLog
        {
            Status = "Ошибка обработки",
            ProcessedCount = 10,
            UpdatedCount = 6,
            PendingCount = 1,
            Message = "Итог\nA: ошибка\nB: ошибка\nC: ошибка",
        };

        Assert.Equal("Ошибка", log.DisplayStatus);
        Assert.Equal(3, log.NotUpdatedCount);
        Assert.Equal($"Итог{Environment.NewLine}A: ошибка{Environment.NewLine}... и ещё 2 сообщений", log.DisplayMessage);
        Assert.Equal("В очереди", new SyncLog().DisplayStatus);
        Assert.Equal("С ошибками", new SyncLog { Status = SyncStatus.HasErrors }.DisplayStatus);
    }

    [Fact]
    public void Synchronization_state_holds_one_run_at_a_time()
    {
        ISynchronizationState state = new SynchronizationState();
        var events = new List<(bool, bool)>();
        state.Changed += (_, e) => events.Add((e.IsRunning, e.IsAutomatic));

        Assert.True(state.TryBegin(automatic: true));
        Assert.False(state.TryBegin(automatic: false));
        Assert.True(state.IsAutomatic);
        state.End();

        Assert.False(state.IsRunning);
        Assert.Equal([(true, true), (false, false)], events);
    }
}
