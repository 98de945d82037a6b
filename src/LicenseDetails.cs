/*
 * Immutable license facts: perpetual flag, optional expiry, optional user limit, product name.
 */
using System;

internal record LicenseDetails(bool IsPerpetual, DateOnly? ExpiryDate, int? MaxUsers, string ProductName);
