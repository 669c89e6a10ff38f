/*
* Plugin obsługi wpos Symulator-DB
*/
using System;
using System.Collections.Generic;
using System.Linq;
using Privovio.CommonLib;
using Privovio.Model;
using System.Xml.Linq;
using System.Xml;
using Unity;
using Unity.Lifetime;

namespace Privovio.SymulatorDbPlugin
{
    /// <summary>
    /// Simulates a warehouse database behind the plugin interfaces, answering listing and search
    /// queries from fixed in-memory lists of products, warehouses, contractors and documents. Most
    /// interface methods do no work themselves: the listing and search methods forward a key and
    /// values to one of four private helpers. Each helper filters and sorts a list under a shared
    /// lock and returns it as an XmlDocument, or returns an error document for a rejected key or
    /// warehouse id. Document writes go through one validator that stores nothing and answers with
    /// a one-entry OK or ERROR dictionary. Name and symbol searches write a match position onto the
    /// shared product and contractor objects, so that value carries over into later results. The
    /// instance comes from the container registered in the static constructor, and Initialize and
    /// Finalize only move PluginState, which no query checks.
    /// </summary>
    [PluginName("SymulatorDb")]
    public class SymulatorDbPlugin : IBasePlugin, IWarehousePlugin
    {
        #region Properties
        /// <summary>
        /// Only the constructor, Initialize and Finalize change this. No search or document method
        /// reads it, so the plugin also answers queries in the Registered and NotInitialized
        /// states.
        /// </summary>
        public PluginStateEnum PluginState { get; private set; }

        /// <summary>
        /// The constructor is public, so code that builds the plugin with new gets a separate
        /// object. That object has its own lists, lock and match positions and shares none of them
        /// with the object returned here.
        /// </summary>
        public static SymulatorDbPlugin Instance
        {
            get
            {
                // This resolves through the container rather than creating an object, so callers
                // share the registered instance.
                return ContainerFactory.DIContainer.Resolve<SymulatorDbPlugin>();
            }
        }

        #endregion

        #region Fields 
        /// <summary>
        /// Each of these initializers creates its own Product, separate from the entries of
        /// productsDB, so editing one of them does not change what any search returns. Only p1 is
        /// public; the others are reachable only inside the class.
        /// </summary>
        public Product p1 = new Product { Id=1, Barcode="5900232200214", Symbol="ICE", Name="PESTKI DYNI ŁUSKANE", Description="MAGAZYN", Price=2.34m, Quantity=0m, WarehouseState=1, Jm="szt", Vat=23};
        private Product p2 = new Product { Id=2, Barcode="5900232200542", Symbol="ICE", Name="IMBIR KANDYZOWANY", Description="MAGAZYN", Price=12.34m, Quantity=0m, WarehouseState=31, Jm="szt", Vat=23};
        private Product p3 = new Product { Id=3, Barcode="5900232200573", Symbol="OX", Name="POPCORN MASLANY", Description="MAGAZYN", Price=2m, Quantity=0m, WarehouseState=12, Jm="szt", Vat=23};
        private Product p4 = new Product { Id=4, Barcode="5900232204731", Symbol="ZETO", Name="RODZYNKI SULTANKI", Description="MAGAZYN", Price=12.40m, Quantity=0m, WarehouseState=12, Jm="szt", Vat=23};
        private Product p5 = new Product { Id=5, Barcode="5900232204861", Symbol="ZUPY", Name="KURCZAK W ROSOLE", Description="MAGAZYN", Price=2.34m, Quantity=0m, WarehouseState=14, Jm="szt", Vat=23};
        private Product p6 = new Product { Id=6, Barcode="5900232580286", Symbol="OX", Name="ORZESZKI BESKIDZ.SOL", Description="SKLEP", Price=2.34m, Quantity=0m, WarehouseState=16, Jm="szt", Vat=23};
        private Product p7 = new Product { Id=7, Barcode="5900232580392", Symbol="WODA", Name="PALUSZKI BESKIDZ.SEZAM", Description="SKLEP", Price=32m, Quantity=0m, WarehouseState=12, Jm="szt, Vat=23"};
        private Product p8 = new Product { Id=8, Barcode="5900263010523", Symbol="SYRO", Name="AUTKO BUDOWLANE", Description="SKLEP", Price=5.43m, Quantity=0m, WarehouseState=11, Jm="szt", Vat=23};
        private Product p9 = new Product { Id=9, Barcode="5900263023035", Symbol="ZETO", Name="BRELOK TELEFON", Description="SKLEP", Price=11.3m, Quantity=0m, WarehouseState=12, Jm="szt", Vat=23};
        private Product p10 = new Product { Id=10, Barcode="5901124350468", Symbol="ICE", Name="INSTRUMENTY MUZYCZNE", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=41, Jm="szt", Vat=23};
        private Product p11 = new Product { Id=11, Barcode="5902178003218", Symbol="ZETO", Name="KLOCKI 87EL", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=51, Jm="szt", Vat=23};
        private Product p12 = new Product { Id=12, Barcode="5902454131710", Symbol="SYRO", Name="KONIK W ZESTAWIE", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=14, Jm="szt", Vat=23};
        private Product p13 = new Product { Id=13, Barcode="5902454300611", Symbol="ZETO", Name="KPL.POLICYJNY", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=31, Jm="szt", Vat=23};
        private Product p14 = new Product { Id=14, Barcode="5902812134391", Symbol="OX", Name="NACZYNIA NASTKA", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=1, Jm="szt", Vat=23};
        private Product p15 = new Product { Id=15, Barcode="5902812179392", Symbol="MOJA", Name="PUZLE MINI", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=21, Jm="szt", Vat=23};
        private Product p16 = new Product { Id=16, Barcode="5903192016406", Symbol="MOJA", Name="SAMOLOTY 2SZT", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=11, Jm="szt", Vat=23};
        private Product p17 = new Product { Id=17, Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=0m, WarehouseState=41, Jm="szt", Vat=23};
        private Product p18 = new Product { Id=18, Barcode="5903364204877", Symbol="SYRO", Name="ZABAWKA KOSTKA", Description="LADA", Price=2.34m, Quantity=0m, WarehouseState=61, Jm="szt", Vat=23};
        private Product p19 = new Product { Id=19, Barcode="5903364206499", Symbol="SYRO", Name="SMIGLOWIEC POLICYJNY", Description="LADA", Price=2.34m, Quantity=0m, WarehouseState=31, Jm="szt", Vat=23};
        private Product p20 = new Product { Id=20, Barcode="1234567890123", Symbol="12", Name="OCET SPIRYTUSOWY", Description="LADA", Price=2.34m, Quantity=0m, WarehouseState=51, Jm="szt", Vat=23};
        private Product p21 = new Product { Id=21, Barcode="1111111111111", Symbol="12", Name="PIECZARKA MARYNOWANA", Description="LADA", Price=2.34m, Quantity=0m, WarehouseState=71, Jm="szt", Vat=23};

        /// <summary>
        /// Warehouse ids are strings here, while documents carry a numeric WarehouseId.
        /// GetWarehouses emits the four entries in this order without sorting, and no other method
        /// reads this list, so a warehouse id passed to a product or document query is never looked
        /// up in it.
        /// </summary>
        private List<PrivovioWarehouse> warehousesDB = new List<PrivovioWarehouse>{
                new PrivovioWarehouse { Id="1", Name="Magazyn Główny"},
                new PrivovioWarehouse { Id="2", Name="Magazyn Szczecin"},
                new PrivovioWarehouse { Id="3", Name="Magazyn Gdańsk"},
                new PrivovioWarehouse { Id="4", Name="Magazyn Pomocniczy"},
        };

        /// <summary>
        /// The sample documents have no ContractorName or ContractorCity set, so those XML elements
        /// take the properties' default values.
        /// </summary>
        private List<PrivovioDocument> documentsDB = new List<PrivovioDocument>{
            new PrivovioDocument { Number="PZ 1/MAG/2019", WarehouseId=1, Date="2019-03-01",ContractorNIP = "8761003521", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.PZ, IsDocUpdateInWarehouse = false, ProductsCount = 3,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=1, Barcode="5900232200214", Symbol="ICE", Name="PESTKI DYNI ŁUSKANE", Description="MAGAZYN", Price=2.34m, Quantity=1.00m, WarehouseState=1, Jm="szt"},
                        new Product{Id=2, Barcode="5900232200542", Symbol="ICE", Name="IMBIR KANDYZOWANY", Description="MAGAZYN", Price=12.34m, Quantity=23.00m, WarehouseState=31, Jm="szt"},
                        new Product{Id=3, Barcode="5900232200573", Symbol="OX", Name="POPCORN MASLANY", Description="MAGAZYN", Price=2m, Quantity=31.00m, WarehouseState=12, Jm="szt"}
                    }
            },
            new PrivovioDocument { Number="WZ 2/MAG/2019", WarehouseId=1, Date="2019-03-05", ContractorNIP = "8761003521", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.WZ, IsDocUpdateInWarehouse = false, ProductsCount = 3,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=1, Barcode="5900232200214", Symbol="ICE", Name="PESTKI DYNI ŁUSKANE", Description="MAGAZYN", Price=2.34m, Quantity=1.00m, WarehouseState=1, Jm="szt"},
                        new Product{Id=3, Barcode="5900232200573", Symbol="OX", Name="POPCORN MASLANY", Description="MAGAZYN", Price=2m, Quantity=32.00m, WarehouseState=12, Jm="szt"}
                    }
            },
            new PrivovioDocument { Number="PZ 3/SYS/2019", WarehouseId=1, Date="2019-04-01",ContractorNIP = "8761003522", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.PZ, IsDocUpdateInWarehouse = false, ProductsCount = 1,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=18, Barcode="5903364204877", Symbol="SYRO", Name="ZABAWKA KOSTKA", Description="LADA", Price=2.34m, Quantity=51.00m, WarehouseState=61, Jm="szt"},
                    }
            },
            new PrivovioDocument { Number="ZK 4/MAG/2019", WarehouseId=1, Date="2019-04-01",ContractorNIP = "8761003523", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.ZK, IsDocUpdateInWarehouse = false, ProductsCount = 2,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=16, Barcode="5903192016406", Symbol="MOJA", Name="SAMOLOTY 2SZT", Description="ZAPLECZE", Price=2.34m, Quantity=8.00m, WarehouseState=11, Jm="szt"},
                        new Product{Id=17, Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=11.00m, WarehouseState=41, Jm="szt"}
                    }
            },
            new PrivovioDocument { Number="PW 5/SYS/2019", WarehouseId=1, Date="2019-04-04",ContractorNIP = "8761003523", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.PW, IsDocUpdateInWarehouse = false, ProductsCount = 3,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=16, Barcode="5903192016406", Symbol="MOJA", Name="SAMOLOTY 2SZT", Description="ZAPLECZE", Price=2.34m, Quantity=2.00m, WarehouseState=11, Jm="szt"},
                        new Product{Id=17, Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=8.00m, WarehouseState=41, Jm="szt"},
                        new Product{Id=10, Barcode="5901124350468", Symbol="ICE", Name="INSTRUMENTY MUZYCZNE", Description="ZAPLECZE", Price=2.34m, Quantity=4.00m, WarehouseState=41, Jm="szt"}
                    }
            },
            new PrivovioDocument { Number="WZ 6/MAG/2019", WarehouseId=1, Date="2019-04-09",ContractorNIP = "8761003523", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.WZ, IsDocUpdateInWarehouse = false, ProductsCount = 4,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=16, Barcode="5903192016406", Symbol="MOJA", Name="SAMOLOTY 2SZT", Description="ZAPLECZE", Price=2.34m, Quantity=4.00m, WarehouseState=11, Jm="szt"},
                        new Product{Id=17, Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=44.00m, WarehouseState=41, Jm="szt"},
                        new Product{Id=10, Barcode="5901124350468", Symbol="ICE", Name="INSTRUMENTY MUZYCZNE", Description="ZAPLECZE", Price=2.34m, Quantity=21.00m, WarehouseState=41, Jm="szt"},
                        new Product{Id=14, Barcode="5902812134391", Symbol="OX", Name="NACZYNIA NASTKA", Description="ZAPLECZE", Price=2.34m, Quantity=7.00m, WarehouseState=1, Jm="szt"}
                    }
            },
            new PrivovioDocument { Number="ZK 7/SYS/2019", WarehouseId=1, Date="2019-04-10",ContractorNIP = "8761003881", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.ZK, IsDocUpdateInWarehouse = false, ProductsCount = 3,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=17, Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=32.00m, WarehouseState=41, Jm="szt"},
                        new Product{Id=10, Barcode="5901124350468", Symbol="ICE", Name="INSTRUMENTY MUZYCZNE", Description="ZAPLECZE", Price=2.34m, Quantity=11.00m, WarehouseState=41, Jm="szt"},
                        new Product{Id=14, Barcode="5902812134391", Symbol="OX", Name="NACZYNIA NASTKA", Description="ZAPLECZE", Price=2.34m, Quantity=4.00m, WarehouseState=1, Jm="szt"}
                    }
            },
            new PrivovioDocument { Number="FS 8/MAG/2019", WarehouseId=1, Date="2019-04-10",ContractorNIP = "8761003881", ContentDocType = ContentDocumentType.Normal, DocType = DocumentTypes.FS, IsDocUpdateInWarehouse = false, ProductsCount = 2,
                PrivovioProducts = new List<Product>(){
                        new Product{Id=17, Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=72.00m, WarehouseState=41, Jm="szt"},
                        new Product{Id=14, Barcode="5902812134391", Symbol="OX", Name="NACZYNIA NASTKA", Description="ZAPLECZE", Price=2.34m, Quantity=23.00m, WarehouseState=1, Jm="szt"}
                    }
            }
        }; // Dokumenty magazynowe

        /// <summary>
        /// This list is the product store that the searches read. The p1 to p21 fields are not read
        /// by any method in this class.
        /// </summary>
        private List<Product> productsDB = new List<Product>
        {
                        new Product { Id=1,Barcode="5900232200214", Symbol="ICE", Name="PESTKI DYNI ŁUSKANE", Description="MAGAZYN", Price=2.34m, Quantity=0.00m, WarehouseState=1, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=2,Barcode="5900232200542", Symbol="ICE", Name="IMBIR KANDYZOWANY", Description="MAGAZYN", Price=12.34m, Quantity=0.00m, WarehouseState=31, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=12.1m, PriceZak=10.9m},
                        new Product { Id=3,Barcode="5900232200573", Symbol="OX", Name="POPCORN MASLANY", Description="MAGAZYN", Price=2m, Quantity=0.00m, WarehouseState=12, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},

                        new Product { Id=4,Barcode="5900232204731", Symbol="ZETO", Name="RODZYNKI SULTANKI", Description="MAGAZYN", Price=12.40m, Quantity=0.00m, WarehouseState=11, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=12.8m, PriceZak=10.92m},
                        new Product { Id=5,Barcode="5900232204861", Symbol="WADA", Name="KURCZAK W ROSOLE", Description="MAGAZYN", Price=2.34m, Quantity=0.00m, WarehouseState=14, Jm="szt", Vat=2,WhatPrices="CenySprzNetto", PriceSp=2.1m, PriceZak=1.9m},
                        new Product { Id=6,Barcode="5900232580286", Symbol="OX", Name="ORZESZKI BESKIDZ.SOL", Description="SKLEP", Price=2.34m, Quantity=0.00m, WarehouseState=16, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=7,Barcode="5900232580392", Symbol="WODA", Name="PALUSZKI BESKIDZ.SEZAM", Description="SKLEP", Price=32m, Quantity=0.00m, WarehouseState=12, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=8.1m, PriceZak=5.9m},
                        new Product { Id=8,Barcode="5900263010523", Symbol="SYRO", Name="AUTKO BUDOWLANE", Description="SKLEP", Price=5.43m, Quantity=0.00m, WarehouseState=11, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=9,Barcode="5900263023035", Symbol="ZETO", Name="BRELOK TELEFON", Description="5900232200654", Price=11.3m, Quantity=0.00m, WarehouseState=12, Jm="szt", IsAdditionalBarcode=true,QuantityTimes=10,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},

                        new Product { Id=10,Barcode="5901124350468", Symbol="ICE", Name="INSTRUMENTY MUZYCZNE", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=41, Jm="szt",Vat=23,WhatPrices="CenySprzNetto", PriceSp=11.1m, PriceZak=10.9m},
                        new Product { Id=11,Barcode="5902178003218", Symbol="ZETO", Name="KLOCKI 87EL", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=51, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=12.1m, PriceZak=0.9m},
                        new Product { Id=12,Barcode="5902454131710", Symbol="SYRO", Name="KONIK W ZESTAWIE", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=14, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=13.1m, PriceZak=0.9m},
                        new Product { Id=13,Barcode="5902454300611", Symbol="ZETO", Name="KPL.POLICYJNY", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=31, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=14.1m, PriceZak=0.9m},
                        new Product { Id=14,Barcode="5902812134391", Symbol="OX", Name="NACZYNIA NASTKA", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=1, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=15.1m, PriceZak=0.9m},
                        new Product { Id=15,Barcode="5902812179392", Symbol="MOJA", Name="PUZLE MINI", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=21, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=16.1m, PriceZak=0.9m},
                        new Product { Id=16,Barcode="5903192016406", Symbol="MOJA", Name="SAMOLOTY 2SZT", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=11, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=12.1m, PriceZak=0.9m},
                        new Product { Id=17,Barcode="5903364203511", Symbol="MOHA", Name="TRAKTOR Z PRZYCZEPĄ", Description="ZAPLECZE", Price=2.34m, Quantity=0.00m, WarehouseState=41, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=13.1m, PriceZak=0.9m},
                        new Product { Id=18,Barcode="5903364204877", Symbol="SYRO", Name="ZABAWKA KOSTKA", Description="LADA", Price=2.34m, Quantity=0.00m, WarehouseState=61, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=11.1m, PriceZak=0.9m},
                        new Product { Id=19,Barcode="5903364206499", Symbol="SYRO", Name="SMIGLOWIEC POLICYJNY", Description="LADA", Price=2.34m, Quantity=0.00m, WarehouseState=31, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=14.1m, PriceZak=0.9m},
                        new Product { Id=20,Barcode="1234567890123",Symbol="12", Name="OCET SPIRYTUSOWY", Description="5903464203524", Price=2.34m, Quantity=0.00m, WarehouseState=51, Vat=23, Jm="szt", IsAdditionalBarcode=true,QuantityTimes=2,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=21,Barcode="1111111111111",Symbol="12", Name="PIECZARKA MARYNOWANA", Description="LADA", Price=2.34m, Quantity=0.00m, WarehouseState=71, Jm="szt", Vat=23,WhatPrices="CenySprzNetto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=22,Barcode="2904102002307",Symbol="LUZ", Name="Fiskaszki luzem suche niesolone", Description="LUZ", Price=2.34m, Quantity=100.00m, WarehouseState=100, Jm="kg", Vat=23,WhatPrices="CenySprzBrutto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=23,Barcode="2104102002307",Symbol="LUZ", Name="Fiskaszki luzem suche niesolone", Description="LUZ", Price=2.34m, Quantity=100.00m, WarehouseState=100, Jm="kg", Vat=23,WhatPrices="CenySprzBrutto", PriceSp=1.1m, PriceZak=0.9m},
                        new Product { Id=24,Barcode="1994-2019",Symbol="OKRES PRODUKCJI", Name="Okres produkcji", Description="pod wydruk", Price=2.34m, Quantity=100.00m, WarehouseState=100, Jm="usługa", Vat=23,WhatPrices="CenySprzBrutto", PriceSp=1.1m, PriceZak=0.9m},
        }; // Produkty dostępne w warehouse zwrócone w czasie GetProducts


        /// <summary>
        /// Contractor searches read only this list. Name searches write Idx onto these objects, and
        /// every contractor listing emits Idx, so a listing shows the match positions left by the
        /// last name search. One entry has an empty Symbol, which is emitted as an empty element.
        /// </summary>
        private List<PrivovioContractor> contractorsDB = new List<PrivovioContractor>
        {
                        new PrivovioContractor { ContractorIdInWarehouse="1", Address="Toruń ul.Szychowskiego 12", Name="Fabryka ABC", NIP="8761003521",Symbol="ABC"},
                        new PrivovioContractor { ContractorIdInWarehouse="2", Address="Gdańsk ul.Królowej J nr4", Name="PHU Ogrodnik", NIP="8761003522",Symbol="Ogrodnik"},
                        new PrivovioContractor { ContractorIdInWarehouse="3", Address="Grudziądz 86-300, ul.Polna 3084", Name="ZETO system sp zoo", NIP="8761003523",Symbol="ZETO"},
                        new PrivovioContractor { ContractorIdInWarehouse="4", Address="Bydgoszcz 88-100, ul.Leśna 45/55", Name="Robo Tera Nova sp z o.o.", NIP="8761003524",Symbol="Robo"},
                        new PrivovioContractor { ContractorIdInWarehouse="5", Address="Nowy Sącz ul.Szkolna 5", Name="Spektrum System SA", NIP="8761003526",Symbol="Spekrum"},
                        new PrivovioContractor { ContractorIdInWarehouse="6", Address="Warszawa 00-950, ul.Ogrodowa 4", Name="Zibi Proffesional SA", NIP="8761003527",Symbol="Zibi"},
                        new PrivovioContractor { ContractorIdInWarehouse="7", Address="Kraków ul.Kwiatowa 6", Name="Koza Sklep Wielobranżowy", NIP="8761003511",Symbol="Koza"},
                        new PrivovioContractor { ContractorIdInWarehouse="8", Address="Szczecin 87-221, ul.Lipowa 6", Name="Wafle Internacional sj", NIP="8761003521",Symbol="Wafle"},
                        new PrivovioContractor { ContractorIdInWarehouse="9", Address="Olsztyn ul.Królewska 6", Name="Hurtownia Moja", NIP="8761003541",Symbol="Moja"},
                        new PrivovioContractor { ContractorIdInWarehouse="10", Address="Piła 66-210, ul.Mickiewicza 5", Name="Producent opakowań tekturowych", NIP="8761003551",Symbol=""},
                        new PrivovioContractor { ContractorIdInWarehouse="11", Address="Ostruda ul.Moniuszki 63", Name="PolSystem SA", NIP="8761003331",Symbol="PolSystem"},
                        new PrivovioContractor { ContractorIdInWarehouse="12", Address="Grudziądz 86-300, ul.Grunwaldzka 5", Name="Zataraba ILG", NIP="8761003881",Symbol="ILG"},
        }; // Kontrahenci

        /// <summary>
        /// Every public read goes through this lock because the lists and the idx and Idx fields
        /// are shared mutable state.
        /// </summary>
        private object thisLock;  // stworzony na potrzeby lock w razie jakby to jednak nie byl singleton 2020 !!!

        #endregion


        #region Constructor
        /// <summary>
        /// The static constructor runs before Instance is first used. It registers the plugin with
        /// a container-controlled lifetime, so the container hands out one shared instance.
        /// </summary>
        static SymulatorDbPlugin()
        {
            // Registering with a container-controlled lifetime makes Unity build the plugin once,
            // on the first Resolve, using the parameterless constructor. Every later Resolve
            // through Instance returns that same object.
            ContainerFactory.DIContainer.RegisterType<SymulatorDbPlugin>(new ContainerControlledLifetimeManager());
        }

        /// <summary>
        /// Field initializers run before this body, so every list is already populated when the
        /// lock object is created.
        /// </summary>
        public SymulatorDbPlugin()
        {
            // The lock belongs to this instance, so it orders calls only among users of the same
            // object. Two objects built separately do not block each other.
            thisLock = new object();  // stworzony na potrzeby lock w razie jakby to jednak nie byl singleton 2020 !!!

            // For a newly built object the state starts at the enum default, so this normally sets
            // Registered. Initialize then moves it to Working.
            if (PluginState != PluginStateEnum.Working) PluginState = PluginStateEnum.Registered;

        }

        #endregion


        #region IBasePlugin
        /// <summary>
        /// The config argument is not read. The call only sets the state and logs a line, so
        /// repeated calls are harmless and nothing has to be loaded before the first query.
        /// </summary>
        public void Initialize(ConfigSettings config)
        {

            PluginState = PluginStateEnum.Working;

            Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin Initialize plugin"));
        }

        /// <summary>
        /// Only the state changes. The lists and any stored match positions stay as they are, and
        /// queries keep answering after this call.
        /// </summary>
        public void Finalize()
        {
            PluginState = PluginStateEnum.NotInitialized;
        }

        #endregion

        #region IWarehousePlugin


        /// <summary>
        /// No product query reads the privovio argument. The result is an XmlDocument, returned as
        /// object, holding all products sorted by name.
        /// </summary>
        public object GetProducts(string privovio)
        {
            return getXmlProducts();
        }
        /// <summary>
        /// The text matches anywhere in the name, ignoring case, not only at its start, and names
        /// where it appears earlier come first. A null name makes the ToUpper call in the helper
        /// throw.
        /// </summary>
        public object GetProductsByFromName(string privovio, string name)
        {

            return getXmlProducts("FROMNAME", name);

        }
        public object GetProductsByLocation(string privovio, string name)
        {

            // A location search is treated as a name search.
            return getXmlProducts("FROMNAME", name);

        }
        /// <summary>
        /// A case-insensitive substring match on Symbol, passed as val1. Results are ordered by
        /// match position, with ties in symbol order.
        /// </summary>
        public object GetProductsBySymbol(string privovio, string symbol)
        {
            return getXmlProducts("SYMBOL", symbol);

        }
        /// <summary>
        /// Only the Barcode field is compared. The digit string kept in Description for entries
        /// with IsAdditionalBarcode set does not find those entries.
        /// </summary>
        public object GetProductsByEan(string privovio, string ean)
        {
            return getXmlProducts("EAN", ean);

        }
        /// <summary>
        /// An empty ean passes StartsWith for every barcode, so it returns the whole list sorted by
        /// name.
        /// </summary>
        public object GetProductsByFromEan(string privovio, string ean)
        {
            return getXmlProducts("FROMEAN", ean);

        }
        /// <summary>
        /// The id is passed as val1, but the WAREHOUSE key has no branch in the helper's switch.
        /// The answer is therefore the full name-sorted list for any id, including one absent from
        /// warehousesDB.
        /// </summary>
        public object GetProductsByWarehouse(string privovio, string id)
        {
            return getXmlProducts("WAREHOUSE", id);

        }
        /// <summary>
        /// isFromEan is not read, so even true gives an exact barcode match rather than a prefix
        /// match.
        /// </summary>
        public object GetProductsByWarehouseByEan(string privovio, string id, string ean, bool isFromEan = false)
        {
            return getXmlProducts("WAREHOUSE+EAN", id, ean);

        }
        public object GetProductsByWarehouseByEanAndContractor(string privovio, string id, string ean, string contr)
        {
            // The contractor argument is ignored, so this returns the same result as the variant
            // without a contractor.
            return getXmlProducts("WAREHOUSE+EAN", id, ean);

        }
        /// <summary>
        /// The warehouse id goes in as val1 and the name as val2. The helper reads only val2 for
        /// this key.
        /// </summary>
        public object GetProductsByWarehouseByFromName(string privovio, string id, string name)
        {

            return getXmlProducts("WAREHOUSE+FROMNAME", id, name);

        }
        /// <summary>
        /// This matches GetProductsBySymbol except that the symbol arrives in val2. The id does not
        /// narrow the result.
        /// </summary>
        public object GetProductsByWarehouseBySymbol(string privovio, string id, string symbol)
        {

            return getXmlProducts("WAREHOUSE+SYMBOL", id, symbol);
        }
        /// <summary>
        /// contr is not read, so the result equals GetProductsByWarehouseByFromName for the same id
        /// and name.
        /// </summary>
        public object GetProductsByWarehouseByFromNameAndContractor(string privovio, string id, string name, string contr)
        {

            return getXmlProducts("WAREHOUSE+FROMNAME", id, name);

        }
        /// <summary>
        /// contr is not read, so the result equals GetProductsByWarehouseBySymbol for the same id
        /// and symbol.
        /// </summary>
        public object GetProductsByWarehouseBySymbolAndContractor(string privovio, string id, string symbol, string contr)
        {

            return getXmlProducts("WAREHOUSE+SYMBOL", id, symbol);

        }

     
        /// <summary>
        /// The empty key returns every document sorted by date. magazynId must still parse as an
        /// integer of zero or more; for example "abc" or "-1" returns the error document instead.
        /// </summary>
        public object GetDocuments(string magazynId)
        {
            return getXmlDocuments("","",magazynId);

        }

        /// <summary>
        /// info is not read. The number must equal a stored number exactly, case included. The
        /// result has the document itself as its root with its product lines, or no root at all
        /// when nothing matches.
        /// </summary>
        public object GetDocumentsByNumber(string number, string magazynId, string info)
        {
            return getXmlDocuments("Number", number, magazynId);

        }

        /// <summary>
        /// SHOW shares the Number branch and the single-document layout, so this behaves exactly
        /// like GetDocumentsByNumber.
        /// </summary>
        public object GetDocumentsByShow(string number, string magazynId, string info)
        {
            return getXmlDocuments("Show", number, magazynId);

        }
        public object GetDocumentsByShowIC(string number, string magazynId, string info)
        {
            // This is the same as GetDocumentsByShow, because keys are upper-cased before
            // matching.
            return getXmlDocuments("SHOW", number, magazynId);

        }
        /// <summary>
        /// This also shares the exact-number branch, so it gives the same answer as
        /// GetDocumentsByNumber.
        /// </summary>
        public object GetDocumentsBySuperNumber(string number, string magazynId, string info)
        {
            return getXmlDocuments("SuperNumber", number, magazynId);

        }
        /// <summary>
        /// The text is upper-cased and searched for inside each stored number. The result is a list
        /// of headers in documentsDB order, not a single document.
        /// </summary>
        public object GetDocumentsByAnyNumber(string number, string magazynId)
        {
            return getXmlDocuments("AnyNumber", number, magazynId);

        }
        /// <summary>
        /// This passes the same key and arguments as GetDocumentsByAnyNumber, so both give
        /// identical results.
        /// </summary>
        public object GetDocumentsByAnyNumberOryg(string number, string magazynId)
        {
            return getXmlDocuments("AnyNumber", number, magazynId);

        }
        /// <summary>
        /// The number parameter carries a date string in the same form as the stored dates.
        /// Documents dated on or after it are kept, in documentsDB order.
        /// </summary>
        public object GetDocumentsByDate(string number, string magazynId)
        {
            return getXmlDocuments("Date", number, magazynId);

        }


        /// <summary>
        /// The number parameter carries tax-number text, matched as a substring of ContractorNIP,
        /// so an empty string matches every document.
        /// </summary>
        public object GetDocumentsByContractor(string number, string magazynId)
        {
            return getXmlDocuments("Contractor", number, magazynId);

        }

        /// <summary>
        /// This validates the document and reports the type a completion would create. Nothing is
        /// written to documentsDB.
        /// </summary>
        public Dictionary<string, string> CompleteDocument(object ob)
        {
            return setDocument(ob, "complete");
        }

        /// <summary>
        /// This validates the document and returns an OK message repeating its type and number. The
        /// document is not added to documentsDB, so later document queries do not see it.
        /// </summary>
        public Dictionary<string, string> SetDocument(object ob)
        {
            return setDocument(ob, "set");
        }

        /// <summary>
        /// This always returns the ERROR entry, whatever object is passed, because setDocument
        /// rejects the edit task before any other check.
        /// </summary>
        public Dictionary<string, string> EditDocument(object ob)
        {
            return setDocument(ob, "edit");
        }

        /// <summary>
        /// The getter runs on every read, so each access builds a new XmlDocument of all
        /// contractors sorted by name.
        /// </summary>
        public object GetContractors
        {
            get
            {

                return getXmlContractors();

            }
        }

        /// <summary>
        /// typ is not read. The NAME key gives a case-insensitive substring match on the contractor
        /// name.
        /// </summary>
        public object GetContractorsByName(string name, string typ)
        {

            return getXmlContractors("NAME", name);

        }

        public object GetContractorsBySymbol(string symbol, string typ)
        {

            // The symbol text is matched against contractor Name, not Symbol.
            return getXmlContractors("NAME", symbol);

        }


        /// <summary>
        /// typ is not read. The NIP key keeps contractors whose NIP starts with the text, so a
        /// short prefix can return many entries and an empty string returns all of them.
        /// </summary>
        public object GetContractorsByNip(string nip, string typ)
        {


            return getXmlContractors("NIP", nip);

        }

        /// <summary>
        /// No images are kept, so every barcode, known or not, yields null.
        /// </summary>
        public byte[] GetProductImage(string ean)
        {
            return null;
        }

        /// <summary>
        /// Each read builds a new XmlDocument listing the four warehouses in list order.
        /// </summary>
        public object GetWarehouses
        {
            get
            {

                return getXmlWarehouses();

            }
        }

        /// <summary>
        /// Both arguments are ignored. Each call returns a new empty dictionary, so callers get no
        /// entries and can change the result without affecting other calls.
        /// </summary>
        public Dictionary<string, string> GetInfo(string val1, string val2)
        {

            var info = new Dictionary<string, string>();
            return info;
        }
        /// <summary>
        /// A new WorkSettings is built on each call, so changing the returned object affects no
        /// later call.
        /// </summary>
        public WorkSettings GetWorkSettings()
        {
            lock (thisLock)
            {
                // The simulator has no work context, so this always returns an error result.
                var workSettings = new WorkSettings { isError = true, Error = "Brak dla SymulatoraDB kontekstu pracy" };
                return workSettings;
            }
        }

        /// <summary>
        /// No batch data exists, so the result is null for any arguments.
        /// </summary>
        public object GetProductBatch(string prodId, string batchSignature)
        {
            return null;
        }

        /// <summary>
        /// This returns null for any product id.
        /// </summary>
        public object GetProductBatchAttr(string prodId)
        {
            return null;
        }

        /// <summary>
        /// The list is rebuilt on every read from the DocumentTypes enum, in the order
        /// Enum.GetValues gives, which is by underlying value. It reads no shared state and takes
        /// no lock.
        /// </summary>
        public List<string> GetAllowedDocumentTypes
        {
            get
            {
                // Enum.GetValues returns boxed values, Cast and Select turn them into their names,
                // and ToList gives a new list that the caller owns.
                var documenttypes = Enum.GetValues(typeof(DocumentTypes)).Cast<DocumentTypes>().Select(v => v.ToString()).ToList();
                // NONE is the enum's placeholder and is never offered as a document type.
                documenttypes.RemoveAll(d => d == "NONE");

                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin(getAllowedDocumentTypes) ilość zwróconych pozycji:{0}", documenttypes.Count));
                return documenttypes;
            }
        }

        #endregion
        #region Helpers
        /// <summary>
        /// Every product query runs through this method, and key selects the filter and is checked
        /// first. val1 holds the search text for single-value keys and the warehouse id for
        /// WAREHOUSE keys, whose text is in val2. The chosen list is built into an XDocument,
        /// copied into an XmlDocument and its item count logged, all while thisLock is held. This
        /// keeps one call's idx writes and serialization from interleaving with another call on the
        /// same instance.
        /// </summary>
        private XmlDocument getXmlProducts(string key = "", string val1 = "", string val2 = "")
        {
            lock (thisLock)
            {
                // The document is created before validation so the rejected-key path can return it
                // loaded with an error root. Callers must check the root name: it is
                // PrivovioProduct for results and error for a rejected key.
                var xmlDoc = new XmlDocument();

                // A key passes if it is a substring of any listed key, compared in upper case, so
                // "", "ean" or a fragment such as "EA" all pass. A fragment matches no case below
                // and returns every product sorted by name.
                if (!new List<string> { "", "EAN", "FROMEAN", "FROMNAME", "WAREHOUSE", "WAREHOUSE+EAN", "WAREHOUSE+FROMNAME", "SYMBOL", "WAREHOUSE+SYMBOL" }.Any(k => k.Contains(key.ToUpper())))
                {
                    // A key such as "PRICE" is contained in none of the listed keys, so it lands
                    // here. A null key throws at ToUpper before reaching this point.
                    Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin error: Błędny argument /{0}", key));
                    xmlDoc.LoadXml("<error>Błędny argument url</error>");
                    return xmlDoc;
                }

                // This is the result for an empty key, for "WAREHOUSE" and for key fragments: all
                // products sorted by name. The warehouse id is not used to filter anything in this
                // method.
                var products = new List<Product>(productsDB.OrderBy(p => p.Name).ToList());

                // The key is upper-cased again here, so "symbol" and "SYMBOL" take the same
                // branch. WAREHOUSE and the empty key have no case and keep the default list built
                // above.
                switch (key.ToUpper())
                {
                    case "FROMNAME":
                        // An empty val1 keeps every product, because every name contains the empty
                        // string. IndexOf then returns 0, so each idx becomes 1 and the name order
                        // survives the second sort.
                        products = new List<Product>(productsDB.Where(p => p.Name.ToUpper().Contains(val1.ToUpper())).OrderBy(p => p.Name).Select(p => p).ToList());
                        var temp = new List<Product>();

                        foreach (var p in products)
                        {
                            // IndexOf plus one gives a 1-based match position. For example, "KA"
                            // in "ZABAWKA KOSTKA" is found at index 5, so idx is 6. Sorting by idx
                            // puts names that start with the text first.
                            var index = p.Name.ToUpper().IndexOf(val1.ToUpper());
                            index++;
                            // idx is written onto the instances held in productsDB, not onto
                            // copies. The value stays on each product until a later name or symbol
                            // search overwrites it, and every listing emits whatever value is
                            // current.
                            p.idx = index;
                            temp.Add(p);
                        }
                        // OrderBy is a stable sort, so products with the same match position keep
                        // the name order from the earlier sort.
                        products = temp.OrderBy(p => p.idx).Select(p => p).ToList();

                        break;
                    case "SYMBOL":
                        // Symbol searches sort by symbol and then by match position. Ties among
                        // equal symbols keep their order from productsDB.
                        products = new List<Product>(productsDB.Where(p => p.Symbol.ToUpper().Contains(val1.ToUpper())).OrderBy(p => p.Symbol).Select(p => p).ToList());
                        // The first sort is by symbol, and the second, stable sort is by match
                        // position.
                        var temp1 = new List<Product>();

                        foreach (var p in products)
                        {
                            // For the text "O", OX gives position 1, WODA gives 2, and ZETO and
                            // SYRO give 4. OX entries therefore come before WODA entries, which
                            // come before SYRO and then ZETO entries.
                            var index = p.Symbol.ToUpper().IndexOf(val1.ToUpper());
                            index++;
                            p.idx = index;
                            temp1.Add(p);
                        }
                        products = temp1.OrderBy(p => p.idx).Select(p => p).ToList();

                        break;
                    case "EAN":
                        // RemoveAll works on this copy. Filtering productsDB itself would delete
                        // entries for every later query.
                        products = new List<Product>(productsDB);
                        // An exact, case-sensitive barcode match, so a partial code returns an
                        // empty root. The order is that of productsDB.
                        products.RemoveAll(p => p.Barcode != val1);
                        break;

                    case "FROMEAN":
                        // A prefix match on the barcode. For example, "5900232" returns every
                        // product whose code begins with those digits, sorted by name.
                        products = new List<Product>(productsDB.Where(p => p.Barcode.StartsWith(val1)).OrderBy(p => p.Name).Select(p => p).ToList());
                        break;

                    case "WAREHOUSE+EAN":
                        // This list starts from the name-sorted products, so unlike the plain EAN
                        // case the matches come out in name order. The copy again keeps RemoveAll
                        // off productsDB.
                        products = new List<Product>(productsDB.OrderBy(p => p.Name).ToList());
                        // The warehouse id in val1 is ignored. Only the barcode in val2 filters,
                        // and it must match exactly.
                        products.RemoveAll(p => p.Barcode != val2);
                        break;

                    case "WAREHOUSE+FROMNAME":
                        // The warehouse variants read the search text from val2, because val1
                        // carries the warehouse id.
                        products = new List<Product>(productsDB.Where(p => p.Name.ToUpper().Contains(val2.ToUpper())).OrderBy(p => p.Name).Select(p => p).ToList());

                        var temp2 = new List<Product>();
                        foreach (var p in products)
                        {
                            // This uses the same match-position scheme as FROMNAME but reads val2,
                            // so an empty val2 keeps every product with idx 1.
                            var index = p.Name.ToUpper().IndexOf(val2.ToUpper());
                            index++;
                            p.idx = index;
                            temp2.Add(p);
                        }
                        products = temp2.OrderBy(p => p.idx).Select(p => p).ToList();

                        

                        break;
                    case "WAREHOUSE+SYMBOL":
                        // This matches the SYMBOL branch but reads the text from val2. The
                        // warehouse id in val1 is not used.
                        products = new List<Product>(productsDB.Where(p => p.Symbol.ToUpper().Contains(val2.ToUpper())).OrderBy(p => p.Symbol).Select(p => p).ToList());

                        var temp3 = new List<Product>();
                        foreach (var p in products)
                        {
                            var index = p.Symbol.ToUpper().IndexOf(val2.ToUpper());
                            index++;
                            p.idx = index;
                            temp3.Add(p);
                        }
                        products = temp3.OrderBy(p => p.idx).Select(p => p).ToList();
                        break;
                }


                // Each product becomes one PrivovioProducts element under the PrivovioProduct
                // root, with its fields in this fixed order. XElement writes decimals and booleans
                // through XmlConvert, so 12.40m appears as 12.40 and flags as true or false,
                // whatever the current culture. An empty result still yields the root element with
                // no children.
                XDocument xDoc = new XDocument(
                    new XElement("PrivovioProduct",
                            from prod in products
                            select new XElement("PrivovioProducts",
                                            new XElement("Name", prod.Name),
                                            new XElement("Symbol", prod.Symbol),
                                            new XElement("Price", prod.Price),
                                            new XElement("Description", prod.Description),
                                            new XElement("Barcode", prod.Barcode),
                                            new XElement("Jm", prod.Jm),
                                            new XElement("IsAdditionalBarcode", prod.IsAdditionalBarcode),
                                            new XElement("QuantityTimes", prod.QuantityTimes),
                                            new XElement("Vat", prod.Vat),
                                            new XElement("PriceSp", prod.PriceSp),
                                            new XElement("PriceZak", prod.PriceZak),
                                            new XElement("WhatPrices", prod.WhatPrices),
                                            new XElement("idx", prod.idx),
                                            new XElement("WarehouseState", prod.WarehouseState)
                                    )
                    )
                );

                // The XmlReader walks the XDocument tree and XmlDocument.Load copies it, which
                // gives callers the XmlDocument type. The using block disposes the reader once the
                // copy is made.
                using (XmlReader xmlReader = xDoc.CreateReader())
                {
                    xmlDoc.Load(xmlReader);
                }
                // The XmlDocument is filled from an XDocument reader and has no declaration node,
                // so the first child is the root element. Its child count is the number of
                // returned items.
                var count = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin(getProducts) ilość zwróconych pozycji:{0}", count));
                return xmlDoc;
            }
        }

        /// <summary>
        /// Unlike the product helper, this method neither upper-cases nor validates the key; it
        /// compares the key exactly. "name", any unknown key and a null key all fall to the default
        /// branch and return all contractors.
        /// </summary>
        private XmlDocument getXmlContractors(string key = "", string val = "")
        {
            lock (thisLock)
            {
                var xmlDoc = new XmlDocument();
                List<PrivovioContractor> contractors;
                switch (key)
                {
                    case "NAME":
                        // A case-insensitive substring match on Name. Results are sorted by name
                        // and then by the 1-based match position stored in Idx on the shared
                        // contractor objects.
                        contractors = contractorsDB.Where(n => n.Name.ToUpper().Contains(val.ToUpper())).OrderBy(c => c.Name).ToList();
                        var temp = new List<PrivovioContractor>();
                        foreach (var c in contractors)
                        {
                            // With text such as "SP", a name starting with those letters gets Idx
                            // 1. A name containing them after ten other characters gets Idx 11, so
                            // the first one sorts ahead.
                            var index = c.Name.ToUpper().IndexOf(val.ToUpper());
                            index++;
                            c.Idx = index;
                            temp.Add(c);
                        }

                        // OrderBy is stable, so contractors with the same Idx keep the name order
                        // from the first sort.
                        contractors = temp.OrderBy(c => c.Idx).Select(c => c).ToList();
                        break;
                    case "NIP":
                        // A prefix match on the tax number. Several contractors share 8761003521,
                        // so one number can return more than one contractor.
                        contractors = contractorsDB.Where(n => n.NIP.StartsWith(val)).OrderBy(c => c.Name).ToList();
                        break;
                    default:
                        // Any key other than NAME or NIP returns every contractor sorted by name.
                        contractors = contractorsDB.OrderBy(c => c.Name).ToList();
                        break;
                }


                // Each contractor becomes a PrivovioContractorItems element under
                // PrivovioContractors. Idx is also emitted for NIP and default listings. It
                // carries whatever the last name search left there, or its initial value for
                // contractors that were never matched.
                XDocument xDoc = new XDocument(
                    new XElement("PrivovioContractors",
                            from c in contractors
                            select new XElement("PrivovioContractorItems",
                                            new XElement("ContractorIdInWarehouse", c.ContractorIdInWarehouse),
                                            new XElement("Name", c.Name),
                                            new XElement("NIP", c.NIP),
                                            new XElement("Idx", c.Idx),
                                            new XElement("Address", c.Address),
                                            new XElement("Symbol", c.Symbol)
                                    )
                    )
                );

                using (XmlReader xmlReader = xDoc.CreateReader())
                {
                    xmlDoc.Load(xmlReader);
                }
                // The count is the number of contractor elements under the root. With no matches
                // the root is still present and the count is 0.
                var count = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin(getContractors) ilość zwróconych pozycji:{0}", count));
                return xmlDoc;
            }
        }

        /// <summary>
        /// The name parameter is not read. Every call lists all warehouses in list order, with no
        /// filter and no error path.
        /// </summary>
        private XmlDocument getXmlWarehouses(string name = "")
        {
            lock (thisLock)
            {
                var xmlDoc = new XmlDocument();


                // Each warehouse becomes a PrivovioWarehouseItems element holding its string Id
                // and its Name.
                XDocument xDoc = new XDocument(
                    new XElement("PrivovioWarehouses",
                            from w in warehousesDB
                            select new XElement("PrivovioWarehouseItems",
                                            new XElement("Id", w.Id),
                                            new XElement("Name", w.Name)
                                    )
                    )
                );

                using (XmlReader xmlReader = xDoc.CreateReader())
                {
                    xmlDoc.Load(xmlReader);
                }
                var count = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;
                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin(getWarehouses) ilość zwróconych pozycji:{0}", count));
                return xmlDoc;
            }
        }

        // Metoda zwraca dokumenty magazynowe
        private XmlDocument getXmlDocuments(string key = "", string val = "", string magazynId = "-1")
        {
            // Validation runs in order: first the key, then magazynId, and only then is a list
            // chosen, serialized and counted. Number-type keys produce a single document with
            // nested product lines, and other keys produce a list of headers. Callers must
            // therefore expect two root shapes as well as the error root.
            lock (thisLock)
            {
                var xmlDoc = new XmlDocument();

                // This uses the same substring rule as the product keys. "Show", "SHOW" and
                // "SuperNumber" all pass because the key is upper-cased first.
                if (!new List<string> { "", "SHOW", "NUMBER", "SUPERNUMBER", "ANYNUMBER", "CONTRACTOR", "DATE" }.Any(s => s.Contains(key.ToUpper())))
                {
                    Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin error: Błędny argument /{0}", key));
                    xmlDoc.LoadXml("<error>Błędny argument url</error>");
                    return xmlDoc;
                }

                var id = 0;
                // magazynId must parse as a non-negative integer or an error document is returned.
                // Beyond this check it does not filter the documents.
                if (!int.TryParse(magazynId, out id) || id < 0)
                {
                    // A non-numeric value and a negative number such as "-3" both end here, with
                    // the same error document as a bad key.
                    Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin error: Błędny argument: IdMagazyn= {0}", magazynId));
                    xmlDoc.LoadXml("<error>Błędny argument url</error>");
                    return xmlDoc;

                }

                // Only the unfiltered list is sorted by date. The filtered cases below keep the
                // order of documentsDB.
                var documents = new List<PrivovioDocument>(documentsDB.OrderBy(d => d.Date).ToList());

                // An empty key matches no case and keeps the date-sorted list of all documents.
                switch (key.ToUpper())
                {
                    case "SHOW":
                    case "NUMBER":
                    case "SUPERNUMBER":
                        // An exact, case-sensitive match on the full number, such as "PZ
                        // 1/MAG/2019". The single-root layout below relies on this giving at most
                        // one document.
                        documents = new List<PrivovioDocument>(documentsDB.Where(d => d.Number == val).Select(d => d).ToList());
                        break;
                    case "ANYNUMBER":
                        // Only the search text is upper-cased, while stored numbers are compared
                        // as they are. This makes "mag" match every number containing "MAG".
                        documents = new List<PrivovioDocument>(documentsDB.Where(d => d.Number.Contains(val.ToUpper())).Select(d => d).ToList());
                        break;
                    case "CONTRACTOR":
                        // A substring match on the tax number. For example, "100352" matches
                        // 8761003521, 8761003522 and 8761003523.
                        documents = new List<PrivovioDocument>(documentsDB.Where(d => d.ContractorNIP.Contains(val)).Select(d => d).ToList());
                        break;
                    case "DATE":
                        // This keeps documents whose date string does not compare as lower than
                        // val. The dates are yyyy-MM-dd, so string order follows calendar order.
                        // For example, "2019-04-01" keeps 6 of the 8 documents.
                        documents = new List<PrivovioDocument>(documentsDB.Where(d => (string.Compare(d.Date, val) != -1)).Select(d => d).ToList());
                        break;
                }
                // Number lookups return one document as the root element, with its product lines
                // nested inside. Every other key returns a list root holding header-only items.
                string root = key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER" ? "PrivovioDocument" : "PrivovioDocumentItems";
                // In the single-document branch the query results go straight into XDocument with
                // no wrapping element, so a number that matches nothing leaves the XDocument
                // without a root. The list branch wraps items in PrivovioDocuments, so an empty
                // search still yields that root with no children. A null ContractorName or
                // ContractorCity becomes an empty element.
                XDocument xDoc = key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER" ? new XDocument(
                                    from d in documents
                                    select new XElement(root,
                                                                new XElement("Date", d.Date),
                                                                new XElement("ContentDocType", d.ContentDocType),
                                                                new XElement("ContractorCity", d.ContractorCity),
                                                                new XElement("ContractorName", d.ContractorName),
                                                                new XElement("ContractorNIP", d.ContractorNIP),
                                                                new XElement("DocType", d.DocType),
                                                                new XElement("IsDocUpdateInWarehouse", d.IsDocUpdateInWarehouse),
                                                                new XElement("Number", d.Number),

                                                                new XElement("ProductsCount", d.ProductsCount),
                                                                new XElement("WarehouseId", d.WarehouseId),
                                                                (from p in d.PrivovioProducts
                                                                 select new XElement("PrivovioProducts",
                                                                                new XElement("Name", p.Name),
                                                                                new XElement("Symbol", p.Symbol),
                                                                                new XElement("Barcode", p.Barcode),
                                                                                new XElement("Description", p.Description),
                                                                                new XElement("Price", p.Price),
                                                                                new XElement("Quantity", p.Quantity),
                                                                                new XElement("Jm", p.Jm),
                                                                                new XElement("WarehouseState", p.WarehouseState)
                                                )))) :
                                                    new XDocument(
                                                            new XElement("PrivovioDocuments",
                                                                    from d in documents
                                                                    select new XElement(root,
                                                                                            new XElement("Date", d.Date),
                                                                                            new XElement("ContentDocType", d.ContentDocType),
                                                                                            new XElement("ContractorCity", d.ContractorCity),
                                                                                            new XElement("ContractorName", d.ContractorName),
                                                                                            new XElement("ContractorNIP", d.ContractorNIP),
                                                                                            new XElement("DocType", d.DocType),
                                                                                            new XElement("IsDocUpdateInWarehouse", d.IsDocUpdateInWarehouse),
                                                                                            new XElement("Number", d.Number),

                                                                                            new XElement("ProductsCount", d.ProductsCount),
                                                                                            new XElement("WarehouseId", d.WarehouseId)
                                                                                            )
                                                            )
                                                    );

                // Without a root there is nothing to load, because XmlDocument.Load throws when
                // the root element is missing. In that case xmlDoc is returned with no child nodes
                // and the count below is 0.
                if (xDoc.Root != null)
                using (XmlReader xmlReader = xDoc.CreateReader())
                {
                    xmlDoc.Load(xmlReader);
                }
                var count = 0;
                if (key.ToUpper() == "NUMBER" || key.ToUpper() == "SHOW" || key.ToUpper() == "SUPERNUMBER")
                {

                    // For number lookups the root is the document itself, so the count is the
                    // number of root nodes, which is 0 or 1.
                    count = xmlDoc.ChildNodes.Count;

                }
                else
                {

                    // For list keys the root is always present, so this counts its
                    // PrivovioDocumentItems children. For example, an empty key counts all 8
                    // documents.
                    count = xmlDoc.ChildNodes.Count > 0 ? xmlDoc.ChildNodes[0].ChildNodes.Count : xmlDoc.ChildNodes.Count;

                }

                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin(getDocuments) ilość zwróconych pozycji:{0}", count));

                return xmlDoc;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: edit rejection, null, cast, correction type, empty
        /// lines and negative warehouse id. The first check that fails returns a one-entry ERROR
        /// dictionary, so the caller sees only that reason. The method reads only its argument and
        /// not the shared lists, so it takes no lock.
        /// </summary>
        private Dictionary<string, string> setDocument(object ob, string task)  // return info typu OK/ERROR - opis
        {
            var info = new Dictionary<string, string>();

            // Editing is rejected before any other check, even for a null object.
            if (task == "edit")
            {
                Logger.DefaultLogger.Log(String.Format("{0} : Brak mozliwości edycji dokumentu.", "SymulatorDbPlugin"));
                info.Add("ERROR", string.Format("SymulatorDb-Brak mozliwości edycji dokumentu"));
                return info;
            }

            if (ob == null)
            {
                Logger.DefaultLogger.Log("WaproMagPlugin: null dokument.");
                info.Add("ERROR", string.Format("SymulatorDb-null dokument"));
                return info;
            }

            PrivovioDocument pzwp = null;


            try
            {
                // A direct cast, so any object that is not an PrivovioDocument throws. The
                // exception is logged and reported as ERROR instead of being propagated.
                pzwp = (PrivovioDocument)ob;
            }
            catch (Exception ex)
            {
                // The caller gets ERROR with a fixed message, and the exception details go only to
                // the log.
                Logger.DefaultLogger.LogException(ex, "SymulatorDbPlugin: Convert to PrivovioDocument error.");
                info.Add("ERROR", "PrivovioDocument error");
                return info;

            }

            // Correction documents are refused before the line and warehouse checks run.
            if (pzwp.ContentDocType == ContentDocumentType.Korekta)
            {
                Logger.DefaultLogger.Log(String.Format("{0} : Nieobsługiwany typ (ContentDocumentType) dokumentu.", "SymulatorDbPlugin"));
                info.Add("ERROR", string.Format("SymulatorDb-Nieobsługiwany typ dokumentu"));
                return info;
            }



            // Only the presence of lines is checked. Quantities, prices and barcodes in the lines
            // are not compared with productsDB, so a line for an unknown product passes.
            if (pzwp.PrivovioProducts == null || pzwp.PrivovioProducts.Count == 0)
            {
                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin: Dokument nie zawiera pozycji."));
                info.Add("ERROR", string.Format("SymulatorDb-dokument nie zawiera pozycji"));
                return info;
            }
            // Zero is accepted as a warehouse id. Only negative values are rejected.
            if (pzwp.WarehouseId < 0)
            {
                Logger.DefaultLogger.Log(String.Format("SymulatorDbPlugin: Brak id magazynu."));
                info.Add("ERROR", string.Format("SymulatorDb-Brak id magazynu"));
                return info;
            }




            // test stays false only for a task other than "set" or "complete". In that case the
            // result key is ERROR with an empty message.
            bool test = false;

            // wynik1 becomes the reply message. It stays empty when task is neither set nor
            // complete.
            string wynik1 = "";

            // Nothing is stored. documentsDB is unchanged, and the reply only repeats the type and
            // number it was given.
            if (task == "set")
            {
                test = true;
                // DocType.ToString gives the enum name, so a WZ document yields a message naming
                // WZ followed by its Number. A null Number prints as empty.
                wynik1 = String.Format("Utworzono dokument {0} numer: {1}", pzwp.DocType.ToString(), pzwp.Number);
            }

            // set and complete are tested in separate ifs, but task is a single string, so at most
            // one of them runs.
            if (task == "complete")
            {
                // Skompletuj

                switch (pzwp.DocType)
                {
                    // The first six cases map a type to its own name, so completing an FS, FZ,
                    // INW, PA, PC or PW document reports a new document of that same type.
                    case DocumentTypes.FS:
                        wynik1 = "FS";
                        break;
                    case DocumentTypes.FZ:
                        wynik1 = "FZ";
                        break;
                    case DocumentTypes.INW:
                        wynik1 = "INW";
                        break;
                    case DocumentTypes.PA:
                        wynik1 = "PA";
                        break;
                    case DocumentTypes.PC:
                        wynik1 = "PC";
                        break;
                    case DocumentTypes.PW:
                        wynik1 = "PW";
                        break;
                    case DocumentTypes.PZ:
                        // The completing type is taken from this table as written. For example, PZ
                        // yields "FZ", WZ yields "PA", MM (RO) yields "PZ" and ZK yields "WZ".
                        wynik1 = "FZ";
                        break;
                    case DocumentTypes.WZ:
                        wynik1 = "PA";
                        break;
                    case DocumentTypes.MM:
                        wynik1 = "PZ";
                        break;
                    case DocumentTypes.ZK:
                        wynik1 = "WZ";
                        break;

                    default:
                        // Types not listed leave the target type empty, yet the result is still
                        // reported as OK.
                        wynik1 = "";
                        break;
                }
                // test is set after the switch, so even the default branch reports OK.
                test = true;
                // The full sentence replaces the bare target code. For a ZK document it names ZK
                // as completed by creating a new WZ document, and for an unlisted type the target
                // part is blank.
                wynik1 = String.Format("Skompetowano dokument {0} poprzez utworzenie nowego dokumentu {1}", pzwp.DocType.ToString(), wynik1);
            }

            // For an unrecognized task this logs the prefix followed by an empty message.
            Logger.DefaultLogger.Log("SymulatorDbPlugin: " + wynik1);


            // The dictionary always holds exactly one entry, keyed OK or ERROR, with a message.
            info.Add(test ? "OK" : "ERROR", wynik1);

            return info;
        }


        #endregion
    }



}
