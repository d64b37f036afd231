// Part of the stand-ins (not an outside API): the tests, and only they, may reach the stand-ins' internal members,
// such as the store's StoreController.SetPaidForTest.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Cyrolin.Tests")]
