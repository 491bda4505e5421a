/*
 * Implements one activity that picks one of four operations by its Name binding. It can generate a
 * report document from a template for a contract, offer or sales invoice. It can copy a document
 * into a new version, or fill a warehouse operation with the lines of a sale or purchase. It can
 * also plan one month of technician visits for a site. The planning path reads the month,
 * holidays, technician leave and the site's service cycles, then repeatedly picks a start day per
 * cycle and writes TempPlanWizytTechnika records. Its local functions share the loop counters
 * cycleIndex, cycleIdNo and cycleRetryCounter.
 */
#pragma warning disable 1591

namespace Evdanex.AppStudio.Model.Activities
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
	using NLog;
    using Evdanex.AppStudio.IO;
    using Evdanex.AppStudio.Net;
    using Evdanex.AppStudio.Runtime;

    [ActivityCategory(ActivityCategory.API)]
    public class Prototype : Activity
	{
        /// <summary>
        /// Adds a "Name" binding to the bindings the base class declares, so the value
        /// OnExecuteAsync switches on can be configured.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
		{
			return base.OnGetDefaultActivityBindings().Union(new[] {
				new ActivityBinding("Name", 0, int.MaxValue, false, false, false, false)
			});
		}

        /// <summary>
        /// Only the report cases can produce a non-null result. The other cases, and any name not
        /// listed, return null.
        /// </summary>
        protected override async Task<object> OnExecuteAsync(ActivityContext context)
		{
			object result = null;
			switch (this.Name)
			{
				// Both names run the same report routine.
				case "GenerateReport":
				case "Garvolin.GenerateReport":
					{
						// The input is read with an `as` cast, so a value that is not a DataItem
						// arrives as null.
						DataItem di = await context.GetValueAsync("di").ConfigureAwait(false) as DataItem;
						result = await this.prototypeGenerateReportAsync(di).ConfigureAwait(false);
					}
					break;

				case "Garvolin.NewDocumentVersion":
					{
						DataItem di = await context.GetValueAsync("di").ConfigureAwait(false) as DataItem;
						await this.prototypeNewDocumentVersionAsync(di).ConfigureAwait(false);
					}
					break;

				case "Garvolin.Magazyn":
					{
						DataItem di = await context.GetValueAsync("di").ConfigureAwait(false) as DataItem;
						await this.prototypeMagazynAsync(di).ConfigureAwait(false);
					}
					break;

				case "DALSARIO:PlanujWizytyTechnika":
					{
						DataItem di = await context.GetValueAsync("di").ConfigureAwait(false) as DataItem;
						DataItem diObiekt = await context.GetValueAsync("diObiekt").ConfigureAwait(false) as DataItem;
						await this.prototypeDALSARIOPlanujWizytyTechnikaAsync(di, diObiekt).ConfigureAwait(false);
					}
					break;
			}
			return result;
		}

		/// <summary>
		/// Checks the referenced warehouse operation first. It must exist, have Stan_operacji 0,
		/// and have Typ 1 for a Sprzedaz document or Typ 0 for any other object. Each failure
		/// throws a user error before anything is created. Then it builds one Oper_mag_produkty
		/// line per document line and keeps only lines with a positive maximum quantity.
		/// </summary>
		async Task prototypeMagazynAsync(DataItem di)
		{
			bool isSprzedaz = di.ObjectName == "Sprzedaz";
			DataItem diOperMag = await di.GetReferencedDataItemAsync("Id_operacji_mag").ConfigureAwait(false);

			if (diOperMag != null)
			{
				if (await diOperMag.GetIntegerAsync("Stan_operacji").ConfigureAwait(false) != 0)
					throw MobileException.CreateUserError("Operacja magazynowa nie może być zatwierdzona");

				// && binds tighter than ||, so this reads as (sale and Typ is not 1) or (not sale
				// and Typ is not 0). Short-circuiting means only the branch that matches
				// isSprzedaz reads Typ.
				if (isSprzedaz && await diOperMag.GetIntegerAsync("Typ").ConfigureAwait(false) != 1 // <> sprzedaz
					|| !isSprzedaz && await diOperMag.GetIntegerAsync("Typ").ConfigureAwait(false) != 0) // <> zakup
					throw MobileException.CreateUserError("Zły typ operacji magazynowej");
			}
			else
				throw MobileException.CreateUserError("Brak operacji magazynowej");

			// diOperMag cannot be null here, because the else branch above throws.
			NavigationPath npOM = diOperMag.MobileObject.GetNavigationPath("Oper_mag_produkty_Operacje_magazynowe");

			DataItem diZlecenie = await di.GetReferencedDataItemAsync("Id_zlecenia").ConfigureAwait(false);

			int licznik = 0;

			NavigationPath npPozycje = di.MobileObject.GetNavigationPath(isSprzedaz ? "FK_Sprzedaz_poz_Sprzedaz" : "FK_Zakupy_poz_Zakupy");

			// At most 100 document lines are read, so lines past that count get no warehouse line.
			foreach (DataItem child in await di.MobileHost.Data.GetChildrenAsync(di, npPozycje, count: 100).ConfigureAwait(false))
			{
				// The returned item is discarded; the call is awaited only for its effect.
				await child.GetReferencedDataItemAsync("Id_prod").ConfigureAwait(false);

				DataItem diPoz = await di.MobileHost.Application.GetObject("Oper_mag_produkty").CreateDataItemAsync(di.MobileHost).ConfigureAwait(false);
				await diPoz.BeginEditAsync().ConfigureAwait(false);
				// The parent is set before the references, inside the edit begun above, and all of
				// it is committed or cancelled together below.
				await diPoz.SetParentAsync(diOperMag, npOM).ConfigureAwait(false);
				if (isSprzedaz)
				{
					await diPoz.GetProperty("Sprzedaz").AddReferenceToDataItemAsync(di).ConfigureAwait(false);
					await diPoz.GetProperty("Sprzedaz_poz").AddReferenceToDataItemAsync(child).ConfigureAwait(false);
				}
				else
				{
					await diPoz.GetProperty("Zakup").AddReferenceToDataItemAsync(di).ConfigureAwait(false);
					await diPoz.GetProperty("Zakup_poz").AddReferenceToDataItemAsync(child).ConfigureAwait(false);
				}

				if (diZlecenie != null)
					await diPoz.GetProperty("Zlecenie").AddReferenceToDataItemAsync(diZlecenie).ConfigureAwait(false);

				// Calculations get at most 10 seconds. The empty catch swallows a timeout or any
				// calculation error, so Ilosc_max is read whatever state the calculation reached.
				var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
				try
				{
					await diPoz.WaitForCalculationsAsync(cts.Token).ConfigureAwait(false);
				}
				catch { }
				decimal maxIlosc = await diPoz.GetDecimalAsync("Ilosc_max").ConfigureAwait(false);
				// A line whose Ilosc_max is zero or negative is cancelled and not counted. For
				// example, three lines with maxima 5, 0 and 2 commit two lines with Ilosc 5 and 2
				// and report 2.
				if (maxIlosc > 0)
				{
					await diPoz.SetValueAsync("Ilosc", maxIlosc).ConfigureAwait(false);
					await diPoz.EndEditAsync().ConfigureAwait(false);
					licznik++;
				}
				else
					await diPoz.CancelEditAsync().ConfigureAwait(false);
			}

			// The message reports only the committed lines, not the lines that were read.
			await di.MobileHost.Task.ShowMessageAsync("Liczba dodanych pozycji: " + licznik.ToString()).ConfigureAwait(false);
		}

		/// <summary>
		/// Creates a new item of the same object as di and copies the listed fields into it inside
		/// one edit. It optionally copies the attached file, commits, and then opens the new item
		/// for the user.
		/// </summary>
		async Task prototypeNewDocumentVersionAsync(DataItem di)
		{
			DataItem diNew = await di.MobileObject.CreateDataItemAsync(di.MobileHost).ConfigureAwait(false);

			await diNew.BeginEditAsync().ConfigureAwait(false);

			// Values are copied as read, including nulls, and in this fixed order.
			foreach (string propName in new [] { "Id_dok", "Id_autora", "Tytul", "Opis", "Status", "Uwagi", "Typ_dok" })
				await diNew.SetValueAsync(propName, await di.GetValueAsync(propName).ConfigureAwait(false)).ConfigureAwait(false);

			DataItemFile origFile = await di.GetFileAsync().ConfigureAwait(false);
			// A null Path is treated as no attached file, so no copy prompt is shown.
			if (origFile.Path != null)
			{
				// The file and its Filename and ContentType are copied only when the user
				// confirms; otherwise the new version has no file.
				if (await di.MobileHost.Task.ConfirmAsync("Czy skopiować plik?", "Skopiuj plik", "Pomiń plik").ConfigureAwait(false))
				{
					MobileFile mf = di.MobileHost.Data.File;

					string path = await mf.GetDefaultCopyAsync(origFile).ConfigureAwait(false);

					await mf.SetDataItemFileAsync(path, diNew).ConfigureAwait(false);

					foreach (string propName in new[] { "Filename", "ContentType" })
						await diNew.SetValueAsync(propName, await di.GetValueAsync(propName).ConfigureAwait(false)).ConfigureAwait(false);
				}
			}

			// Commit happens before the view opens, so the user sees the saved item.
			await diNew.EndEditAsync().ConfigureAwait(false);
			await diNew.InteractiveViewAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Accepts only Kontrakty, Oferty or Sprzedaz items and throws a user error for anything
		/// else. It takes the first Template reference, renders the report from that template's
		/// file, and stores the report in a new Dokumenty item. Contracts and offers get the new
		/// document linked and a confirmation message, and return null. Sales invoices return the
		/// new document instead.
		/// </summary>
		async Task<DataItem> prototypeGenerateReportAsync(DataItem di)
		{
			bool isKontrakty = di.ObjectName == "Kontrakty";
			bool isOferta = di.ObjectName == "Oferty";
			bool isFakturaSprzedaz = di.ObjectName == "Sprzedaz";
			if (!isKontrakty && !isOferta && !isFakturaSprzedaz)
			{
				throw MobileException.CreateUserError("Unknown object for GenerateReport. Supported: 'Kontrakty', 'Oferty', 'Sprzedaz'");
			}

			// With no template reference the method returns null without any message.
			DataItemReference rTemplate = (await di.GetProperty("Template").GetSafeReferencesAsync().ConfigureAwait(false)).FirstOrDefault();
			if (rTemplate != null)
			{
				DataItem diTemplate = await rTemplate.GetDataItemAsync(di.MobileHost).ConfigureAwait(false);
				byte[] dTemplate = await di.MobileHost.Data.GetFileContentAsync(diTemplate).ConfigureAwait(false);

				ContentTypeInfo cti = await ContentTypeInfo.CreateFromFileAsync(diTemplate).ConfigureAwait(false);

				// A template without file content shows a message and creates nothing.
				if (dTemplate != null)
				{
					// The property is checked first, so an object without Nr_dokumentu yields null
					// instead of a read.
					string nrDokumentu = di.GetProperty("Nr_dokumentu") != null ? await di.GetStringAsync("Nr_dokumentu").ConfigureAwait(false) : null;

					string contentType = cti.Name;

					byte[] report = await DocumentBuilder.GenerateReportAsync(di, contentType, dTemplate).ConfigureAwait(false);

					DataItem diNew = await di.MobileHost.Application.GetObject("Dokumenty").CreateDataItemAsync(di.MobileHost).ConfigureAwait(false);
					await diNew.BeginEditAsync().ConfigureAwait(false);
					// Id_dok is left unset when the number is null or empty.
					if (!String.IsNullOrEmpty(nrDokumentu))
						await diNew.SetValueAsync("Id_dok", nrDokumentu).ConfigureAwait(false);

					// Title format and Typ_dok depend on the kind: a contract gives "Nazwa
					// (Id_kontraktu)" and type 4, an offer gives "Tytul (Id_oferty,Id_wersji)" and
					// type 3, and an invoice gives "Faktura Nr_faktury" and type 9.
					string title = "";
					if (isKontrakty)
					{
						title = String.Format("{0} ({1})", await di.GetValueAsync("Nazwa").ConfigureAwait(false), await di.GetValueAsync("Id_kontraktu").ConfigureAwait(false));
						await diNew.SetValueAsync("Typ_dok", 4).ConfigureAwait(false);
					}
					else if (isOferta)
					{
						title = String.Format("{0} ({1},{2})", await di.GetValueAsync("Tytul").ConfigureAwait(false), await di.GetValueAsync("Id_oferty").ConfigureAwait(false), await di.GetValueAsync("Id_wersji").ConfigureAwait(false));
						await diNew.SetValueAsync("Typ_dok", 3).ConfigureAwait(false);
					}
					else if (isFakturaSprzedaz)
					{
						title = String.Format("Faktura {0}", await di.GetValueAsync("Nr_faktury").ConfigureAwait(false));
						await diNew.SetValueAsync("Typ_dok", 9).ConfigureAwait(false); // dokument handlowy
					}

					await diNew.SetValueAsync("Tytul", title).ConfigureAwait(false); 

					// The file name is the title with reserved path characters removed, plus the
					// first extension of the template's content type.
					await di.MobileHost.Data.SetFileContentAsync(diNew, null, report, PathBuilder.RemoveReserved(title)+cti.FileExtensions.First(), contentType).ConfigureAwait(false);

					await diNew.EndEditAsync().ConfigureAwait(false);
					await diNew.RefreshFromServerAsync().ConfigureAwait(false);

					// Linking and the message happen only after commit and refresh. For a
					// contract, isOferta and isFakturaSprzedaz are false, so control falls through
					// to return null.
					if(isKontrakty)
					{ 
						await di.LinkAsync(diNew, di.MobileObject.GetNavigationPath("Dokumenty_Kontrakty_dokumenty_Kontrakty")).ConfigureAwait(false);
						await di.MobileHost.Task.ShowMessageAsync("Kontrakt został wygenerowany.").ConfigureAwait(false);
					}
				    if(isOferta)
					{
												await di.LinkAsync(diNew, di.MobileObject.GetNavigationPath("Dokumenty_Oferty_dokumenty_Oferty")).ConfigureAwait(false);
						await di.MobileHost.Task.ShowMessageAsync("Oferta została wygenerowana.").ConfigureAwait(false);
					}
					else if(isFakturaSprzedaz)
					{
						return diNew;
					}

				}
				else
					await di.MobileHost.Task.ShowMessageAsync("W template brakuje pliku").ConfigureAwait(false);
			}

			// Reached for contracts, offers, a missing template or a template without content.
			return null;
		}

		/// <summary>
		/// Used only when recurrence-based date selection fails, alongside the host logger entry.
		/// </summary>
		static readonly Logger LogDALSARIO = LogManager.GetLogger("DALSARIO");

		/// <summary>
		/// Holds the planned month read from the plan item: PlanID, Rok and Miesiąc. StartDate is
		/// the first day of that month and EndDate is the first day of the next one, and every
		/// range check treats EndDate as exclusive.
		/// </summary>
		private class TempPlanState
		{
			private TempPlanState()
			{
			}

			public static async Task<TempPlanState> CreateAsync(DataItem diSerwis)
			{
				var state = new TempPlanState
				{
					PlanID = await diSerwis.GetIntegerAsync("PlanID").ConfigureAwait(false),
					Year = await diSerwis.GetIntegerAsync("Rok").ConfigureAwait(false),
					Month = await diSerwis.GetIntegerAsync("Miesiąc").ConfigureAwait(false),
				};
				// A Miesiąc outside 1–12 makes the DateTime constructor throw, which the planning
				// method's outer catch logs. Month 12 rolls EndDate into the next year through
				// AddMonths.
				state.StartDate = new DateTime(state.Year, state.Month, 1);
				state.EndDate = state.StartDate.AddMonths(1);
				return state;
			}

			public int PlanID { get; set; }
			public DateTime EndDate { get; set; }
			public DateTime StartDate { get; set; }
			public int Month { get; set; }

			public int Year { get; set; }
		}

		/// <summary>
		/// A service cycle read from one data item. It computes the cycle's current range for the
		/// planned month and whether that range overlaps the month. For a valid top-level cycle,
		/// LoadExceptionsAsync then maps each day of the month to the cycle, or to the exception
		/// cycle, whose rules govern it.
		/// </summary>
		class CyklObsługi
		{
			/// <summary>
			/// Keys are midnight days within the month. A missing day means no visit may start
			/// then.
			/// </summary>
			public Dictionary<DateTime, CyklObsługi> MapDates { get; } = new Dictionary<DateTime, CyklObsługi>();
			public readonly List<CyklObsługi> Exceptions = new List<CyklObsługi>();

			private CyklObsługi()
			{ }

			public static async Task<CyklObsługi> CreateAsync(DataItem diSerwis, TempPlanState state)
			{
				var obj = new CyklObsługi()
				{
					Item = diSerwis,
					State = state,
				};
				obj.CycleID = await diSerwis.GetIntegerAsync("CycleID").ConfigureAwait(false);
				obj.NormaCzasu = await diSerwis.GetIntegerAsync("NormaCzasu").ConfigureAwait(false);
				obj.LimitDzienny = await diSerwis.GetIntegerAsync("LimitDzienny").ConfigureAwait(false);
				obj.LiczbaDni = await diSerwis.GetIntegerAsync("LiczbaDni").ConfigureAwait(false);
				obj.Cena = await diSerwis.GetNullableDecimalAsync("Cena").ConfigureAwait(false);
				obj.IsYearly = await diSerwis.GetBooleanAsync("IsYearly").ConfigureAwait(false);
				obj.FinalYear = await diSerwis.GetNullableIntegerAsync("FinalYear").ConfigureAwait(false);
				obj.StartDate = await diSerwis.GetDateTimeAsync("Current.StartDate").ConfigureAwait(false);
				obj.EndDate = await diSerwis.GetNullableDateTimeAsync("Current.EndDate").ConfigureAwait(false);
				obj.TypUsługi = await diSerwis.GetIntegerAsync("TypUsługi").ConfigureAwait(false);
				obj.RecurrenceRule = await diSerwis.GetStringAsync("RecurrenceRule").ConfigureAwait(false);

				// EndDate earlier than StartDate throws. The planning method's outer catch logs it
				// and stops the whole plan.
				if (obj.EndDate != null && obj.StartDate > obj.EndDate)
					throw new Exception("Data początkowa późniejsza niż data końcowa");

				// A yearly cycle is shifted by yearDiff, the planned year minus the start year.
				// When yearDiff is negative, IsValid stays false and the cycle is dropped.
				if (obj.IsYearly)
				{
					int yearDiff = state.Year - obj.StartDate.Year;
					if (yearDiff >= 0)
					{
						obj.CurrentStartDate = obj.StartDate.AddYears(yearDiff);
						obj.CurrentEndDate = obj.EndDate != null ? (DateTime?)obj.EndDate.Value.AddYears(yearDiff) : null;
						if (obj.CurrentEndDate != null)
						{
							var dtStartToTest = obj.CurrentStartDate;
							var dtEndToTest = obj.CurrentEndDate.Value;
							// A yearly span of a full year or more throws.
							if (dtStartToTest.AddYears(1) <= dtEndToTest)
							{
								throw new Exception("Okres od daty początkowej do końcowej dla serwisów corocznych przekracza rok");
							}
							// For a span crossing the new year that starts and ends in the same
							// month, the method throws. Otherwise, if the shifted start lies at or
							// after the planned month's end, the span is moved back one year.
							// Example: a November–February cycle planned for January first shifts
							// to November of the planned year. Since January ends before that, it
							// is moved back so the previous November through this February covers
							// January.
							if (dtStartToTest.Year != dtEndToTest.Year)
							{
								if (dtStartToTest.Month == dtEndToTest.Month)
								{
									throw new Exception("Zakres coroczny na przełomie roku nie może zaczynać i kończyć się w tym samym miesiącu");
								}
								else if (obj.State.EndDate <= dtStartToTest && yearDiff > 0)
								{
									// jeśli data wyjdzie późniejsza niż miesiąc aktualnego okresu
									// to wybieramy poprzedni rok
									yearDiff--;
									obj.CurrentStartDate = obj.StartDate.AddYears(yearDiff);
									obj.CurrentEndDate = obj.EndDate != null ? (DateTime?)obj.EndDate.Value.AddYears(yearDiff) : null;
								}
							}
						}
						// When FinalYear is set, the cycle is valid only if its current start year
						// is not later than FinalYear.
						obj.IsValid = obj.FinalYear == null || obj.CurrentStartDate.Year <= obj.FinalYear.GetValueOrDefault() && obj.FinalYear != null;
					}
				}
				else
				{
					obj.CurrentStartDate = obj.StartDate;
					obj.CurrentEndDate = obj.EndDate;
					obj.IsValid = true;
				}

				if (obj.IsValid)
				{
					// Overlap test: the start must be before the month's exclusive end, and an
					// open (null) end or an end on or after the month start keeps the cycle.
					obj.IsValid = obj.CurrentStartDate < obj.State.EndDate
						&& (obj.CurrentEndDate == null || obj.State.StartDate <= obj.CurrentEndDate);
				}

				return obj;
			}

			public decimal? Cena { get; set; }
			public string RecurrenceRule { get; set; }
			public int LiczbaDni { get; set; }
			public int LimitDzienny { get; set; }
			public int NormaCzasu { get; set; }
			public int CycleID { get; set; }
			public DataItem Item { get; set; }
			public bool IsValid { get; set; }
			public TempPlanState State { get; set; }

			/// <summary>
			/// Both ends are inclusive, and a null end means no upper limit.
			/// </summary>
			bool IsInRange(DateTime dt)
			{
				return this.CurrentStartDate <= dt && (this.CurrentEndDate == null || dt <= this.CurrentEndDate);
			}

			public Func<DateTime, bool> IsHolidayDay { get; set; }
			
			/// <summary>
			/// Does nothing for an invalid cycle. Child exceptions are built with the same month
			/// state and only valid ones are kept; their own exceptions are not loaded.
			/// </summary>
			public async Task LoadExceptionsAsync()
			{
				if (!this.IsValid)
					return;

				this.Exceptions.Clear();

				// wyjątki
				List<DataItem> children = await this.Item.GetChildrenAsync("ExtEntityServiceCycle_ExtEntityServiceCycle").ConfigureAwait(false);
				foreach (DataItem diException in children)
				{
					CyklObsługi cycle = await CreateAsync(diException, this.State).ConfigureAwait(false);
					if (cycle.IsValid)
						this.Exceptions.Add(cycle);
				}

				// A day in the cycle's own range is mapped only when the cycle has a non-null
				// RecurrenceRule.
				for (DateTime dt = this.State.StartDate; dt < this.State.EndDate; dt = dt.AddDays(1))
				{
					if (this.IsInRange(dt))
					{
						if (this.RecurrenceRule != null)
							this.MapDates[dt] = this;
					}

					// Exceptions are applied in list order, so a later overlapping exception wins.
					// An exception with a rule takes the day over, and one without a rule removes
					// the day from planning.
					foreach (var exception in this.Exceptions)
					{
						if (exception.IsInRange(dt))
						{
							if (exception.RecurrenceRule != null)
								this.MapDates[dt] = exception;
							else
								this.MapDates.Remove(dt);
						}
					}
				}
			}

			public int TypUsługi { get; set; }

			public DateTime? CurrentEndDate { get; set; }
			public DateTime CurrentStartDate { get; set; }

			public DateTime? EndDate { get; set; }
			public DateTime StartDate { get; set; }
			public int? FinalYear { get; set; }
			public bool IsYearly { get; set; }
		}

		/// <summary>
		/// Swaps the sort position of types 2 and 3 and keeps every other type as is. For example,
		/// types 2, 3 and 1 sort as 1, 3, 2.
		/// </summary>
		internal static int GetServiceSortOrder(int type)
		{
			switch (type)
			{
				case 2: // konserwacja
					return 3;
				case 3: // konsultacja
					return 2;
			}
			return type;
		}

		/// <summary>
		/// Technician leave entries, each with a substitute, used to find who actually works on a
		/// given day.
		/// </summary>
		class Urlopy
		{
			public class Item
			{
				public int TechnikID;
				public DateTime StartDate;
				public DateTime EndDate;
				public int Zastępca;
			}

			public List<Item> Items { get; } = new List<Item>();

			/// <summary>
			/// The first entry covering technikId on dt, with both ends inclusive, redirects to its
			/// substitute recursively. Example: A is on leave with B as substitute, B with C, and C
			/// is free, so the result is C. A chain that loops, such as A→B→A, exceeds depth 100
			/// and throws. A technician listed as their own substitute throws at once.
			/// </summary>
			public int GetAktualnyTechnik(int technikId, DateTime dt, int depth = 0)
			{
				if (depth > 100)
					throw new InvalidOperationException(String.Format("Zapętlenie urlopów i zastępstw '{0}' dla dnia '{1}'", technikId, dt));

				foreach (Item item in this.Items)
				{
					if (item.TechnikID == technikId && item.StartDate <= dt && dt <= item.EndDate)
					{
						if (item.Zastępca == technikId)
							throw new InvalidOperationException(String.Format("Zastępca nie może być tym samym technikiem '{0}' od '{1}'", technikId, item.StartDate));

						return GetAktualnyTechnik(item.Zastępca, dt, depth + 1);
					}
				}

				return technikId;
			}
		}

		/// <summary>
		/// Loads a site's technicians for one service type, split into leaders (type 1) and
		/// additional ones (type 2). FillAsync must run before the lists or GetPozostali are used.
		/// </summary>
		class TechnicyDoObsługi
		{
			readonly DataItem _diObiekt;

			public TechnicyDoObsługi(DataItem diObiekt)
			{
				_diObiekt = diObiekt;
			}

			/// <summary>
			/// Both queries use the same navigation with WybranyTypTechnika set to "1" and then
			/// "2". The ID list is rebuilt each call, leaders first.
			/// </summary>
			public async Task FillAsync(int typUsługi)
			{
				this._wszyscyTechnicyIds.Clear();

				var paramsTechnicy = new Dictionary<string, string>() {
					{ "WybranyTypUsługi", typUsługi.ToString() },
					{ "WybranyTypTechnika", "1" }
				};
				this.Technicy = await this._diObiekt.GetChildrenAsync("ExtEntityTechnik_ExtEntity", -1, paramsTechnicy).ConfigureAwait(false);

				paramsTechnicy["WybranyTypTechnika"] = "2";
				this.TechnicyDodatkowi = await this._diObiekt.GetChildrenAsync("ExtEntityTechnik_ExtEntity", -1, paramsTechnicy).ConfigureAwait(false);

				foreach (var itemTechnik in this.Technicy)
				{
					int technikId = await itemTechnik.GetIntegerAsync("TechnikID").ConfigureAwait(false);
					this._wszyscyTechnicyIds.Add(technikId);
				}

				foreach (var itemTechnik in this.TechnicyDodatkowi)
				{
					int technikId = await itemTechnik.GetIntegerAsync("TechnikID").ConfigureAwait(false);
					this._wszyscyTechnicyIds.Add(technikId);
				}
			}

			public List<DataItem> TechnicyDodatkowi { get; set; }

			public List<DataItem> Technicy { get; set; }

			readonly List<int> _wszyscyTechnicyIds = new List<int>();

			/// <summary>
			/// Returns a copy of all loaded IDs without the first occurrence of technikId, so a
			/// duplicate ID would stay in the list.
			/// </summary>
			public List<int> GetPozostali(int technikId)
			{
				var pozostaliTechnicyList = new List<int>(this._wszyscyTechnicyIds);
				pozostaliTechnicyList.Remove(technikId);
				return pozostaliTechnicyList;
			}
		}

		/// <summary>
		/// Every failure, including validation throws from the cycles, is caught at the end and
		/// logged against the plan and site, not rethrown.
		/// </summary>
		async Task prototypeDALSARIOPlanujWizytyTechnikaAsync(DataItem diState, DataItem diObiekt)
		{
			var mh = diState.MobileHost;

			try
			{
				var state = await TempPlanState.CreateAsync(diState).ConfigureAwait(false);

				int obiektID = await diObiekt.GetIntegerAsync("EntityID").ConfigureAwait(false);

				// Returns false only for a negative time norm or a daily limit of zero or less,
				// and logs an error. Mismatches, a zero norm and a missing or non-positive price
				// are only warned about.
				bool helperContextValidator(int normaCzasu, int limitDzienny, int liczbaDni, decimal? cena, DataItem diLogItem, string context)
				{
					if (normaCzasu < 0)
					{
						mh.Logger.Error("PlanWizytTechnika", "Norma czasu < 0 (" + context + ")", null, diState, diLogItem);
						return false;
					}
					if (limitDzienny < 0)
					{
						mh.Logger.Error("PlanWizytTechnika", "Limit dzienny < 0 (" + context + ")", null, diState, diLogItem);
						return false;
					}
					if (limitDzienny == 0)
					{
						mh.Logger.Error("PlanWizytTechnika", "Limit dzienny = 0 (" + context + ")", null, diState, diLogItem);
						return false;
					}
					// Example: norm 10 and limit 4 need ceil(2.5) = 3 days, so LiczbaDni 2 logs a
					// warning.
					if (normaCzasu > 0 && (int)Math.Ceiling(normaCzasu * 1.0 / limitDzienny) != liczbaDni)
						mh.Logger.Warn("PlanWizytTechnika", "Norma czasu nie jest zgodna z limitem dziennym i liczbą dni (" + context + ")", null, diState, diLogItem);
					if (normaCzasu == 0)
						mh.Logger.Warn("PlanWizytTechnika", "Norma czasu = 0 (" + context + ")", null, diState, diLogItem);
					if (cena == null || Expression.Compare(cena.Value, "0") <= 0)
						mh.Logger.Warn("PlanWizytTechnika", "Brak ceny (" + context + ")", null, diState, diLogItem);

					return true;
				}

				#region helperCaledar

				var holidays = new List<DateTime>();
				foreach (DataItem di in await mh.Data.GetAllDataAsync( new MobileQuery() { ObjectName = "Holiday" }).ConfigureAwait(false))
				{
					holidays.Add(await di.GetDateTimeAsync("Date").ConfigureAwait(false));
				}
				// The time of day is dropped, and Saturdays and Sundays count as holidays
				// alongside the Holiday dates.
				bool helperIsHoliday(DateTime dt)
				{
					dt = dt.Date;
					if (dt.DayOfWeek == DayOfWeek.Saturday || dt.DayOfWeek == DayOfWeek.Sunday)
						return true;
					return holidays.Contains(dt);
				}

				#endregion helperCaledar

				#region helperUrlopyZastepstwa

				var urlopy = new Urlopy();
				foreach (DataItem diUrlop in await mh.Data.GetAllDataAsync(new MobileQuery() { ObjectName = "DniWolneTechników" }).ConfigureAwait(false))
				{
					urlopy.Items.Add(new Urlopy.Item()
					{
						TechnikID = await diUrlop.GetIntegerAsync("TechnikID").ConfigureAwait(false),
						StartDate = await diUrlop.GetDateTimeAsync("StartDate").ConfigureAwait(false),
						EndDate = await diUrlop.GetDateTimeAsync("EndDate").ConfigureAwait(false),
						Zastępca = await diUrlop.GetIntegerAsync("Zastępca").ConfigureAwait(false)
					});
				}

				#endregion helperUrlopyZastepstwa

				// Only valid cycles get the holiday predicate and their exceptions loaded.
				var cykle = new List<CyklObsługi>();

				List<DataItem> children = await diObiekt.GetChildrenAsync("ExtEntityServiceCycle_ExtEntity").ConfigureAwait(false);
				foreach (DataItem diCykl in children)
				{
					CyklObsługi cykl = await CyklObsługi.CreateAsync(diCykl, state).ConfigureAwait(false);

					if (cykl.IsValid)
					{
						cykl.IsHolidayDay = helperIsHoliday;
						cykle.Add(cykl);

						await cykl.LoadExceptionsAsync().ConfigureAwait(false);
					}
				}

				// Ordered by service sort order and then by current start, so type 3 cycles are
				// planned before type 2. The type 2 lookup below also reads type 3 visits.
				cykle.Sort(delegate (CyklObsługi c1, CyklObsługi c2) {
					int re = GetServiceSortOrder(c1.TypUsługi).CompareTo(GetServiceSortOrder(c2.TypUsługi));
					if (re == 0)
						re = c1.CurrentStartDate.CompareTo(c2.CurrentStartDate);

					return re;
				});



				int cycleIdNo = 1;
				var tdo = new TechnicyDoObsługi(diObiekt);

				// The ground plan is computed only when the site has neither visit lines nor
				// temporary plan items yet.
				bool isGrunt = await diObiekt.GetChildAsync("FK_WizytyTechnikówPoz_ExtEntity").ConfigureAwait(false) != null
					|| await diObiekt.GetChildAsync("TempPlanWizytTechnika_ExtEntity").ConfigureAwait(false) != null;

				if (!isGrunt)
				{
					// Plan gruntu na raz liczony poza obsługami technika

					DateTime? dtPierwszyGrunt = await diObiekt.GetNullableDateTimeAsync("GruntowneZabezpieczenieData").ConfigureAwait(false);
					// These returns leave the whole planning method, so no service cycles are
					// planned either.
					if (dtPierwszyGrunt == null)
						return;
					// A ground date before the month is moved to the month start; a date on or
					// after the month end stops planning.
					if (dtPierwszyGrunt.Value < state.StartDate)
						dtPierwszyGrunt = state.StartDate;
					if (dtPierwszyGrunt.Value >= state.EndDate)
						return;

					await tdo.FillAsync(1).ConfigureAwait(false);

					// Missing values become 0. A zero daily limit then fails the validator and
					// ends planning.
					int normaCzasu = (await diObiekt.GetNullableIntegerAsync("NormaCzasu").ConfigureAwait(false)).GetValueOrDefault();
					int limitDzienny = (await diObiekt.GetNullableIntegerAsync("LimitDzienny").ConfigureAwait(false)).GetValueOrDefault();
					int liczbaDni = (await diObiekt.GetNullableIntegerAsync("LiczbaDni").ConfigureAwait(false)).GetValueOrDefault();
					decimal? cena = await diObiekt.GetNullableDecimalAsync("GruntowneZabezpieczenieCena").ConfigureAwait(false);

					bool isPreviousValid = true;
					if (tdo.Technicy.Count == 0)
					{
						mh.Logger.Error("PlanWizytTechnika", "Brak lidera dla gruntu", null, diState, diObiekt);
						isPreviousValid = false;
					}
					if (!helperContextValidator(normaCzasu, limitDzienny, liczbaDni, cena, diLogItem: diObiekt, context: "grunt"))
					{
						isPreviousValid = false;
					}

					if (!isPreviousValid)
					{
						return;
					}

					// Leaders get technician type 1 and the others type 2. Both use service type
					// 1, no cycle and visit number 1.
					foreach (DataItem itemTechnik in tdo.Technicy)
					{
						await helperAddServiceCycle(itemTechnik, 1, 1, dtPierwszyGrunt.Value, normaCzasu, limitDzienny, null).ConfigureAwait(false);
					}
					foreach (DataItem itemTechnik in tdo.TechnicyDodatkowi)
					{
						await helperAddServiceCycle(itemTechnik, 2, 1, dtPierwszyGrunt.Value, normaCzasu, limitDzienny, null).ConfigureAwait(false);
					}
				}

				// cycleIndex advances only through loopContinue. After a successful placement the
				// same cycle runs again with the next visit number, so one cycle can produce
				// several visits in the month.
				int cycleRetryCounter = 0;
				int cycleIndex = 0;
				while (cycleIndex < cykle.Count)
				{
					// A cycle may take at most 32 passes; the 33rd moves on to the next cycle.
					if (cycleRetryCounter > 31)
					{
						if (Debugger.IsAttached)
							Debugger.Break();
						loopContinue();
						continue;
					}
					cycleRetryCounter++;

					var cykl = cykle[cycleIndex];

					int typUsługi = cykl.TypUsługi;

					await tdo.FillAsync(typUsługi).ConfigureAwait(false);

					if (tdo.Technicy.Count == 0)
					{
						mh.Logger.Error("PlanWizytTechnika", "Brak lidera", null, diState, cykl.Item);
						loopContinue();
						continue;
					}

					DateTime? dtLast = null;

					// Keeps the latest non-null date seen across the three lookups.
					async Task helperExtractDtLast(DataItem di, string name)
					{
						if (di == null) return;

						DateTime? dt = await di.GetNullableDateTimeAsync(name).ConfigureAwait(false);
						if (dt == null) return;

						if (dtLast == null || dtLast.Value < dt.Value)
							dtLast = dt;
					}

					// Checks the last actual, planned and temporary-plan visit of the given type
					// for this plan.
					async Task helperAddLast(int type)
					{
						var parameters = new Dictionary<string, string>
						{
							{ "TypUsługi", type.ToString() },
							{ "PlanID", state.PlanID.ToString() }
						};

						DataItem diWizytaFaktyczna = await cykl.Item.GetChildAsync("OstatniaWizytaFaktyczna", parameters).ConfigureAwait(false);
						await helperExtractDtLast(diWizytaFaktyczna, "FaktycznyTerminWykonania").ConfigureAwait(false);

						DataItem diWizytaPlanowana = await cykl.Item.GetChildAsync("OstatniaWizytaPlanowana", parameters).ConfigureAwait(false);
						await helperExtractDtLast(diWizytaPlanowana, "PrognozowanyTerminWykonania").ConfigureAwait(false);

						DataItem diWizytaTempPlan = await cykl.Item.GetChildAsync("OstatniaWizytaTempPlan", parameters).ConfigureAwait(false);
						await helperExtractDtLast(diWizytaTempPlan, "StartDate").ConfigureAwait(false);
					};

					// A type 2 cycle also takes the last type 3 visit into account.
					if (typUsługi == 2) // konserwacja -> konsultacja
					{
						await helperAddLast(3).ConfigureAwait(false);
					}

					await helperAddLast(typUsługi).ConfigureAwait(false);

					// Wybierz kolejny zakres dni dla scykliczności
					List<DayOfWeek> allowedDaysOfWeek = null;
					bool stickToWeek = false;
					DateTime dtStart = DateTime.MaxValue;

					// With a previous visit, the start is the first mapped day after it that lies
					// on or after the next recurrence of the governing rule.
					if (dtLast != null)
					{
						DateTime lastServiceDate = dtLast.Value.Date;

						// Only days strictly after the last visit's date are candidates; they are
						// tried in ascending order.
						var allDates = cykl.MapDates.Keys.Where(d => lastServiceDate < d).ToList();
						if (allDates.Count > 0)
						{
							try
							{
								allDates.Sort();
								foreach (DateTime cyklDt in allDates)
								{
									string recurrenceRule = cykl.MapDates[cyklDt].RecurrenceRule;
									if (!String.IsNullOrEmpty(recurrenceRule))
									{
										var recurrencePattern = new Ical.Net.DataTypes.RecurrencePattern(recurrenceRule);
										// A rule whose Count is zero or more throws. The catch
										// below logs it and leaves dtStart unset.
										if (recurrencePattern.Count >= 0)
											throw new Exception("Zakończenie po określonej liczbie wystąpień nie jest obsługiwane. Zamiast tego należy wykorzystać datę końcową.");

										// Weekend BYDAY values throw. Other BYDAY days are removed
										// from the rule and kept for picking the free day later.
										var days = recurrencePattern.ByDay.Select(d => d.DayOfWeek).Distinct().ToList();
										if (days.Count > 0)
										{
											if (days.Contains(DayOfWeek.Saturday) || days.Contains(DayOfWeek.Sunday))
												throw new Exception("Soboty i niedziele są wyłączone z planowania");

											recurrencePattern.ByDay.Clear();
											recurrenceRule = recurrencePattern.ToString();
										}

										// The occurrence on the last visit day itself is removed,
										// so the first remaining one is the next due date.
										var recurrenceSet = ScheduleBinding.ComputeRecurrenceSet(lastServiceDate, lastServiceDate, state.EndDate, recurrenceRule);
										recurrenceSet.Remove(lastServiceDate);

										// Example: a weekly rule with a last visit on a Tuesday
										// gives next Tuesday as the first occurrence. Candidate
										// days before it are skipped, and the first mapped day
										// from then on is chosen.
										if (recurrenceSet.Count > 0 && recurrenceSet.First() <= cyklDt)
										{
											if (days.Count > 0)
											{
												allowedDaysOfWeek = new List<DayOfWeek>(days);
											}
											stickToWeek = recurrencePattern.Frequency == Ical.Net.FrequencyType.Weekly;
											dtStart = cyklDt;
											break;
										}
									}
								}
							}
							catch (Exception ex)
							{
								// Logged both to the host log and to the DALSARIO logger; the
								// cycle then finds no start and moves on.
								mh.Logger.Error("PlanWizytTechnika", "Błąd: " + ex.Message, ex.ToString(), diState, cykl.Item);
								LogDALSARIO.Warn(ex, "Generowanie terminów");
							}
						}
					}
					else
					{
						// Without any previous visit, the earliest mapped day on or after the
						// site's first service date is used. That date is clamped to the month
						// start.
						DateTime? dtPierwszySerwis = await diObiekt.GetNullableDateTimeAsync("PierwszySerwis").ConfigureAwait(false);
						if (dtPierwszySerwis == null || dtPierwszySerwis.Value < state.StartDate)
							dtPierwszySerwis = state.StartDate;

						var validDates = cykl.MapDates.Keys.Where(d => dtPierwszySerwis == null || dtPierwszySerwis.Value <= d).ToList();
						if (validDates.Count > 0)
						{
							dtStart = validDates.Min();
						}
					}

					bool isValid = false; // jeden z cyklow juz pasuje do Planu
					if (dtStart < DateTime.MaxValue)
					{
						// The governing cycle can be an exception, so its norm, limit and days
						// override the parent's.
						CyklObsługi aktualnyCykl = cykl.MapDates[dtStart];

						int aktualnaNormaCzasu = aktualnyCykl.NormaCzasu;
						int aktualnyLimitDzienny = aktualnyCykl.LimitDzienny;
						int aktualnaLiczbaDni = aktualnyCykl.LiczbaDni;

						bool isGrupaPreviousValid = true;
						if (tdo.Technicy.Count == 0)
						{
							mh.Logger.Error("PlanWizytTechnika", "Brak lidera", null, diState, cykl.Item);
							isGrupaPreviousValid = false;
						}
						if (!helperContextValidator(aktualnaNormaCzasu, aktualnyLimitDzienny, aktualnaLiczbaDni, aktualnyCykl.Cena, cykl.Item, "serwis"))
						{
							isGrupaPreviousValid = false;
						}

						if (!isGrupaPreviousValid)
						{
							loopContinue();
							continue;
						}

						// A null result continues without loopContinue, so the same cycle is
						// retried until the pass cap moves on.
						var dt = helperWyliczPierwszyTerminWolny(dtStart, aktualnaNormaCzasu, aktualnyLimitDzienny, aktualnyCykl, stickToWeek, allowedDaysOfWeek);
						if (dt == null)
							continue;

						foreach (DataItem itemTechnik in tdo.Technicy)
						{
							await helperAddServiceCycle(itemTechnik, 1, typUsługi, dt.Value, aktualnaNormaCzasu, aktualnyLimitDzienny, aktualnyCykl).ConfigureAwait(false);
						}
						foreach (DataItem itemTechnik in tdo.TechnicyDodatkowi)
						{
							await helperAddServiceCycle(itemTechnik, 2, typUsługi, dt.Value, aktualnaNormaCzasu, aktualnyLimitDzienny, aktualnyCykl).ConfigureAwait(false);
						}

						isValid = true;
					}

					// Success keeps the same cycle and increments the visit number; no start day
					// moves to the next cycle.
					if (isValid)
						cycleIdNo++;
					else
						loopContinue();
				}

				// Writes one record per working day until the norm is used up. Each day gets at
				// most the daily limit, e.g. norm 10 and limit 4 give 4, 4 and 2. Days after the
				// first carry the first record's ID as KontynuacjaID. The do-while writes at least
				// one record even for norm 0.
				async Task helperAddServiceCycle(DataItem diTechnik, int typTechnika, int typUsługi, DateTime dt, int aktualnaNormaCzasu, int aktualnyLimitDzienny, CyklObsługi aktualnyCyklObsługi)
				{
					int? planItemID = null;
					do
					{
						// Weekends and holidays are skipped before each day is written, so a split
						// can resume after a weekend.
						while (helperIsHoliday(dt))
							dt = dt.AddDays(1);

						int norma = aktualnaNormaCzasu;
						if (aktualnyLimitDzienny > 0 && norma > aktualnyLimitDzienny)
							norma = aktualnyLimitDzienny;

						int technikId = await diTechnik.GetIntegerAsync("TechnikID").ConfigureAwait(false);

						List<int> pozostaliTechnicyList = tdo.GetPozostali(technikId);

						// The listed technician and every other technician are replaced by whoever
						// covers them on that day; the others are stored joined by ";".
						technikId = urlopy.GetAktualnyTechnik(technikId, dt);
						pozostaliTechnicyList = pozostaliTechnicyList.Select(id => urlopy.GetAktualnyTechnik(id, dt)).ToList();

						DataItem diPlan = await mh.Application.GetObject("TempPlanWizytTechnika").CreateDataItemAsync(mh).ConfigureAwait(false);
						await diPlan.EditAsync(async di =>
						{
							await di.SetValueAsync("PlanID", state.PlanID).ConfigureAwait(false);
							await di.SetValueAsync("ObiektID", obiektID).ConfigureAwait(false);
							await di.SetValueAsync("TechnikID", technikId).ConfigureAwait(false);
							await di.SetValueAsync("TypTechnika", typTechnika).ConfigureAwait(false);
							await di.SetValueAsync("TypUsługi", typUsługi).ConfigureAwait(false);
							await di.SetValueAsync("StartDate", dt).ConfigureAwait(false);
							await di.SetValueAsync("NormaCzasu", norma).ConfigureAwait(false);
							if (aktualnyCyklObsługi != null)
								await di.SetValueAsync("CycleID", aktualnyCyklObsługi.CycleID).ConfigureAwait(false);
							await di.SetValueAsync("CycleID_No", cycleIdNo).ConfigureAwait(false);
							// IsMultiDay is set on continuations and on a first day that does not
							// cover the whole norm.
							if (planItemID.HasValue)
								await di.SetValueAsync("KontynuacjaID", planItemID.Value).ConfigureAwait(false);
							if (planItemID.HasValue || aktualnaNormaCzasu > norma)
								await di.SetValueAsync("IsMultiDay", true).ConfigureAwait(false);
							if (pozostaliTechnicyList.Count > 0)
								await di.SetValueAsync("PozostaliTechnicy", String.Join(";", pozostaliTechnicyList)).ConfigureAwait(false);
						}).ConfigureAwait(false);

						if (!planItemID.HasValue)
						{
							planItemID = await diPlan.GetIntegerAsync("ID").ConfigureAwait(false);
						}

						if (dt >= state.EndDate)
							mh.Logger.Warn("PlanWizytTechnika", "Termin poza planowanym okresem", null, diState, diPlan);

						// A limit of zero or less writes a single record with the full norm.
						if (aktualnyLimitDzienny <= 0)
							break;

						dt = dt.AddDays(1);
						aktualnaNormaCzasu -= norma;
					}
					while (aktualnaNormaCzasu > 0);
				}

				// Returns null only when the month has no working day. Otherwise it returns a
				// working day at or after dt, or the last candidate day. The start may then move
				// earlier so enough working days of the month follow it for a multi-day norm.
				DateTime? helperWyliczPierwszyTerminWolny(DateTime dt, int aktualnaNormaCzasu, int aktualnyLimitDzienny, CyklObsługi aktualnyCyklObsługi, bool stickToWeek, List<DayOfWeek> daysOfWeek)
				{
					var freeDays = new List<DateTime>();

					for (DateTime dtFree = state.StartDate; dtFree < state.EndDate; dtFree = dtFree.AddDays(1))
					{
						if (!helperIsHoliday(dtFree))
							freeDays.Add(dtFree);
					}

					if (freeDays.Count == 0)
					{
						mh.Logger.Error("PlanWizytTechnika", "Brak dostępnego dnia w celu zaplanowania serwisu", null, diState, aktualnyCyklObsługi.Item);
						return null;
					}

					var dates = new List<DateTime>();

					DateTime dtRangeStart = state.StartDate;
					DateTime dtRangeEnd = state.EndDate;

					// Weekly rules restrict candidates to the Monday-to-Sunday week containing dt;
					// Sunday counts as 7. Example: dt on a Wednesday (3) gives Monday dt−2 and an
					// end 7 days later. This week can reach into adjacent months.
					if (stickToWeek)
					{
						int dayOfWeek = (int)dt.DayOfWeek;
						if (dayOfWeek == 0)
							dayOfWeek = 7;
						dtRangeStart = dt.AddDays(1 - dayOfWeek);
						dtRangeEnd = dtRangeStart.AddDays(7);
					}

					for (DateTime dtFree = dtRangeStart; dtFree < dtRangeEnd; dtFree = dtFree.AddDays(1))
					{
						if (!helperIsHoliday(dtFree))
						{
							if (daysOfWeek == null || daysOfWeek.Contains(dtFree.DayOfWeek))
								dates.Add(dtFree);
						}
					}

					// If the allowed weekdays leave no day, the filter is dropped. If still none,
					// all working days of the month are used.
					if (dates.Count == 0)
					{
						mh.Logger.Warn("PlanWizytTechnika", "Termin niezgodny z warunkiem tygodnia/miesiąca", null, diState, aktualnyCyklObsługi.Item);
						for (DateTime dtFree = dtRangeStart; dtFree < dtRangeEnd; dtFree = dtFree.AddDays(1))
						{
							if (!helperIsHoliday(dtFree))
								dates.Add(dtFree);
						}

						if (dates.Count == 0)
						{
							// no free days... allow busy days
							dates.AddRange(freeDays);
						}
					}

					// Data rozpoczecia lub najblizsza dostepna dzien pozniej
					DateTime dtStart = dates.FirstOrDefault(d => dt <= d);

					// With no candidate on or after dt, FirstOrDefault yields the default
					// DateTime, which is not in the list, so the last candidate is used.
					int idxStart = dates.IndexOf(dtStart);
					if (idxStart < 0)
					{
						dtStart = dates.Last();
						idxStart = dates.IndexOf(dtStart);
					}

					// Wylicz poprzednie dni wolne jezli wymagane wiecej dni zeby zmiescic sie ze norma dzienna
					// (daje efekt wiekszego dopasowania do innych ewentualnych serwisow w tym samym miejscu niz data poczatkowa wymagala)
					int daysNeededExtra = Math.Max(1, (int)Math.Ceiling(aktualnaNormaCzasu * 1.0 / aktualnyLimitDzienny)) - 1;
					// Extra days equal ceil(norm/limit) − 1, e.g. norm 10 and limit 4 give 2.
					if (daysNeededExtra > 0)
					{
						// Steps back through candidates while fewer than the needed working days
						// of the month lie after the start.
						while (idxStart > 0 && freeDays.Count(d => dtStart < d) < daysNeededExtra)
						{
							idxStart--;
							dtStart = dates[idxStart];
						}
					}

					return dtStart;
				}

				// Advances to the next cycle and resets the visit number and pass counter shared
				// with the loop.
				void loopContinue()
				{
					cycleIndex++;
					cycleIdNo = 1;
					cycleRetryCounter = 0;
				}
			}
			catch (Exception ex)
			{
				// The full exception text is logged against the plan and site, and the activity
				// completes normally.
				mh.Logger.Error("PlanWizytTechnika", "Błąd planowania: " + ex.Message, ex.ToString(), diState, diObiekt);
			}
		}
	}
}
