using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Die Übertragungsart der Sendefälle.
    /// Kann durch bitweise Oder kombiniert werden.
    /// Einzelne Übertragungsarten sind extra meistens größer Null.
    /// </summary>
    [Flags]
    public enum SendCaseType
    {
        /// <summary>
        /// Initier Status - NICHT änderbar.
        /// </summary>
        Default = 0,
        /// <summary>
        /// Each member is a distinct power of two so that types can be combined with bitwise or; a
        /// new member needs the next free bit, 16384.
        /// </summary>
        UstVa = 1,
        LstA = 2,
        LstB = 4,
        LstBProtocol = 8,
        UstDv = 16,
        UstE = 32,
        Zm = 64,
        Ebalance = 128,
        EueR = 256,
        ElstamAn = 512,
        ElstamAb = 1024,
        ElstamUm = 2048,
        ElstamAenListAbh = 4096,
        ElstamAenListAbhConfirmation = 8192,

        // The spellings the transmission part uses for the same types.
        Ustva = UstVa,
        Lsta = LstA,
        Lstb = LstB,
        LSTB_PROTOCOL = LstBProtocol,
        Ustdv = UstDv,
        Euer = EueR,
        ElStAMAntragsliste = ElstamAenListAbh,
        ElStAMAntragslisteBestaetigung = ElstamAenListAbhConfirmation,

        // Types of another product line that the transmission part tests for; no send case has
        // them.
        StolCrypt = 16384,
        StolPreReg = 32768,
        StolDeclBalance = 65536,
        StolDeductionCert = 131072,
        OneTimeRetrievalWithCertificate = 262144
    }
}
