/*
 * Fills a LeaseEntryVm with one fixed lease and its payment lines, then calls the entry's
 * FillPeriods.
 */
using GardeLia.RealEstate;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GardeLia.Shell;

// A sample commercial lease: four quarterly rent cheques, a security deposit and a service charge.
internal static class LeaseEntrySample {
 /// <summary>
 /// Payments is cleared first, so the sample replaces any lines already entered rather than adding
 /// to them.
 /// </summary>
 internal static void Type(LeaseEntryVm entry){entry.LeaseId="L-MARINA-08";entry.PropertyId="PCP-01";entry.TenantName="Northwind Consulting";entry.LeaseType=LeaseType.CommercialStandard;entry.StartDateText=entry.Show(new DateOnly(2026,3,15));entry.EndDateText=entry.Show(new DateOnly(2027,3,14));entry.Payments.Clear();var start=new DateOnly(2026,3,15);
  // Due dates step three months from the start: 2026-03-15, 2026-06-15, 2026-09-15 and 2026-12-15.
  // Cheque numbers run 100201 to 100204.
  for(int i=0;i<4;i++) entry.Payments.Add(new PaymentEntryVm{ChargeCode="rent_commercial",DueText=entry.Show(start.AddMonths(3*i)),ChequeText=$"10020{i+1}",AmountText="29925"});
  entry.Payments.Add(new PaymentEntryVm{ChargeCode="security_deposit",DueText=entry.Show(start),AmountText="9500"});
  entry.Payments.Add(new PaymentEntryVm{ChargeCode="service_charge",DueText=entry.Show(start),AmountText="15120"});
  entry.FillPeriods(false);}
}
