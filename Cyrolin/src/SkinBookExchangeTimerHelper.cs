/*
 * Runs a five-second countdown that keeps the exchange confirm button disabled before it can be
 * pressed. Coroutines are started and stopped through delegates supplied by the owner.
 * _exchangeTimerCoroutine tracks the running countdown so a restart stops it first. Each second,
 * the button and optional countdown label show the remaining seconds, and at the end both return
 * to the plain "Exchange" state.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

public class SkinBookExchangeTimerHelper
{
    private const int EXCHANGE_CONFIRM_DELAY_SECONDS = 5;

    /// <summary>
    /// If the start delegate is null, StartExchangeCountdown skips the delay and re-enables the
    /// button at once.
    /// </summary>
    private readonly Func<IEnumerator, Coroutine> _startCoroutine;
    private readonly Action<Coroutine> _stopCoroutine;
    private readonly Button _exchangeConfirmButton;
    private readonly Label _exchangeCountdownLabel;
    private Coroutine _exchangeTimerCoroutine;
    /// <summary>
    /// The bound lambdas read this field instead of a loop variable, so any later evaluation shows
    /// the latest tick.
    /// </summary>
    private int _seconds;

    public SkinBookExchangeTimerHelper(
        Func<IEnumerator, Coroutine> startCoroutine,
        Action<Coroutine> stopCoroutine,
        Button exchangeConfirmButton,
        Label exchangeCountdownLabel)
    {
        _startCoroutine = startCoroutine;
        _stopCoroutine = stopCoroutine;
        _exchangeConfirmButton = exchangeConfirmButton;
        _exchangeCountdownLabel = exchangeCountdownLabel;
    }

    public void StartExchangeCountdown()
    {
        // Any running countdown is stopped first, so two coroutines never drive the button at the
        // same time.
        StopExchangeCountdown();

        if (_exchangeConfirmButton == null)
        {
            return;
        }

        if (_startCoroutine == null)
        {
            ResetExchangeConfirmButtonState();
            return;
        }

        _exchangeTimerCoroutine = _startCoroutine(ExchangeConfirmCountdownRoutine());
    }

    public void StopExchangeCountdown()
    {
        if (_exchangeTimerCoroutine != null)
        {
            // Stopping does not re-enable the button; call ResetExchangeConfirmButtonState for
            // that. Without a stop delegate, only the reference is dropped.
            _stopCoroutine?.Invoke(_exchangeTimerCoroutine);
            _exchangeTimerCoroutine = null;
        }
    }

    public void ResetExchangeConfirmButtonState()
    {
        if (_exchangeConfirmButton == null)
        {
            // With no button, only the countdown label is cleared.
            SetExchangeCountdownLabel(() => string.Empty);
            return;
        }

        CollectionText.Set(_exchangeConfirmButton, () => CollectionText.Localize("ui.collections.exchange", "Exchange"));
        _exchangeConfirmButton.SetEnabled(true);
        SetExchangeCountdownLabel(() => string.Empty);
    }

    private IEnumerator ExchangeConfirmCountdownRoutine()
    {
        _exchangeConfirmButton.SetEnabled(false);
        // The loop shows 5, 4, 3, 2, 1, each for one second of Unity's scaled time, before the
        // button is enabled.
        for (int seconds = EXCHANGE_CONFIRM_DELAY_SECONDS; seconds > 0; seconds--)
        {
            _seconds = seconds;
            CollectionText.Set(_exchangeConfirmButton, () => CollectionText.Format(
                "ui.skinbook.exchange.seconds",
                "Exchange ({0})",
                _seconds));
            SetExchangeCountdownLabel(() => CollectionText.Format("ui.skinbook.wait.seconds", "Please wait {0}s...", _seconds));
            yield return new WaitForSeconds(1f);
        }

        CollectionText.Set(_exchangeConfirmButton, () => CollectionText.Localize("ui.collections.exchange", "Exchange"));
        _exchangeConfirmButton.SetEnabled(true);
        SetExchangeCountdownLabel(() => string.Empty);
        // The reference is cleared when the countdown finishes on its own, so a later stop does
        // not target a finished coroutine.
        _exchangeTimerCoroutine = null;
    }

    private void SetExchangeCountdownLabel(Func<string> text)
    {
        if (_exchangeCountdownLabel == null)
        {
            return;
        }

        CollectionText.Set(_exchangeCountdownLabel, text);
    }
}
