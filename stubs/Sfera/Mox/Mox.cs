// Stand-in for the InsERT.Mox.* part of the ERP's SDK ("Sfera"), which is a library of the host ERP
// program and is not available on these machines. It holds only the types and members that the
// SubiektNexo plug-in (011) uses, so that the plug-in compiles and runs up to the host's boundary.
// Nothing here stores or answers data: the only way to reach these objects is through
// InsERT.Moria.Sfera.MenedzerPolaczen.Polacz, which reports that the host is absent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace InsERT.Mox.Product
{
    /// <summary>Which ERP program a session is opened for.</summary>
    public enum ProductId { Handel }
}

namespace InsERT.Mox.Validation
{
    /// <summary>Validation errors of one business object after a failed save.</summary>
    public interface ITypedDataErrorInfo
    {
        bool HasErrors { get; }
        /// <summary>Errors grouped by member name; the key is the member.</summary>
        ILookup<string, string> MemberErrors { get; }
    }
}

namespace InsERT.Mox.ObiektyBiznesowe
{
    using InsERT.Mox.Validation;

    /// <summary>An editable business object (document, product) of a session.</summary>
    public interface IObiektBiznesowy : IDisposable
    {
        bool Zapisz();
        bool Usun();
        IEnumerable<ITypedDataErrorInfo> Bledy { get; }
    }

    /// <summary>Read access to the stored entities of one kind.</summary>
    public interface IDaneObiektow<TEncja>
    {
        IQueryable<TEncja> Wszystkie();
    }

    /// <summary>A manager of business objects of one kind, got from the session.</summary>
    public interface IObiektyBiznesowe<TObiekt, TEncja>
    {
        IDaneObiektow<TEncja> Dane { get; }
        TObiekt Utworz();
        TObiekt Znajdz(TEncja encja);
    }
}

// Namespaces the plug-in imports but takes nothing from; a marker makes each one exist.
namespace InsERT.Mox.Core { internal static class NamespaceMarker { } }
namespace InsERT.Mox.DAL { internal static class NamespaceMarker { } }
namespace InsERT.Mox.NazwySystemowe { internal static class NamespaceMarker { } }
namespace InsERT.Mox.ProgramCore.Dokument { internal static class NamespaceMarker { } }
namespace InsERT.Mox.Serialization { internal static class NamespaceMarker { } }
namespace InsERT.Mox.Waluty { internal static class NamespaceMarker { } }
