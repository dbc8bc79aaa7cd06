/*
 * Bit flags for subscription states, so several can be combined in one value.
 */
using System;

namespace AlviRel.Data.API.Service;

[Flags]
public enum SubscriptionStatus
{
    Subscribed = 0b00001,
    NotSubscribed = 0b00010,
    Trial = 0b00100,
    TrialEligible = 0b01000,
    Promo = 0b10000,
    Access = 0b100000,
}
