/*
 * Describes license terms: an active flag, an optional expiry date, an optional user limit and an
 * edition.
 */
using System;

internal record LicenseTerms(bool IsActive, DateOnly? ExpiryDate, int? MaxUsers, string Edition);
