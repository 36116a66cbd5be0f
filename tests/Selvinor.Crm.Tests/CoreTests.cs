/*
 * Unit tests for the call model in Core. They cover the transition table and the final/active
 * predicates of CallStateMachine, and the timestamps, events and record of CallSession. They also
 * cover the PhoneNumber helpers that normalise, format, match and classify numbers. Each case
 * calls a static helper or works on a fresh CallSession, so nothing touches the network or the
 * disk.
 */
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.Tests;

public class CallStateMachineTests
{
    /// <summary>
    /// Each row is one (from, to, allowed) triple checked against CanTransition. The rows include
    /// allowed moves such as hold to transfer and back, and refused ones such as Aucun straight to
    /// EnLigne, Sonne to EnGarde, or any move out of Termine or Echec.
    /// </summary>
    [Theory]
    [InlineData(CallState.Aucun, CallState.Sonne, true)]
    [InlineData(CallState.Appel, CallState.EnLigne, true)]
    [InlineData(CallState.EnGarde, CallState.Transfert, true)]
    [InlineData(CallState.Transfert, CallState.EnGarde, true)]
    [InlineData(CallState.Aucun, CallState.EnLigne, false)]
    [InlineData(CallState.Sonne, CallState.EnGarde, false)]
    [InlineData(CallState.Termine, CallState.EnLigne, false)]
    [InlineData(CallState.Echec, CallState.Termine, false)]
    public void Les_transitions_suivent_la_table(CallState depuis, CallState vers, bool permise)
    {
        Assert.Equal(permise, CallStateMachine.CanTransition(depuis, vers));
    }

    /// <summary>
    /// IsFinal and IsActive are independent predicates. Transfert counts as active, Aucun is
    /// neither active nor final, and Termine is final but not active.
    /// </summary>
    [Fact]
    public void Seuls_Termine_et_Echec_sont_finaux_et_Aucun_n_est_pas_actif()
    {
        Assert.True(CallStateMachine.IsFinal(CallState.Termine));
        Assert.True(CallStateMachine.IsFinal(CallState.Echec));
        Assert.False(CallStateMachine.IsFinal(CallState.EnGarde));
        Assert.True(CallStateMachine.IsActive(CallState.Transfert));
        Assert.False(CallStateMachine.IsActive(CallState.Aucun));
        Assert.False(CallStateMachine.IsActive(CallState.Termine));
    }
}

public class CallSessionTests
{
    /// <summary>
    /// Walks one incoming call through ringing, answer and hang-up. It checks which steps stamp
    /// AnsweredAt and EndedAt, and which steps raise StateChanged.
    /// </summary>
    [Fact]
    public void Transition_horodate_le_decroche_et_la_fin_et_ne_rejoue_pas_la_meme_cible()
    {
        var appel = new CallSession(CallDirection.Entrant, "+33 6 12 34 56 78", "Jean Dupont");
        var etats = new List<CallState>();
        appel.StateChanged += (_, s) => etats.Add(s);

        Assert.True(appel.Transition(CallState.Sonne));
        // Asking again for the state already held still returns true, but the event list checked
        // at the end shows it raises no second StateChanged.
        Assert.True(appel.Transition(CallState.Sonne));
        // Ringing alone leaves AnsweredAt null.
        Assert.Null(appel.AnsweredAt);
        // Sonne to EnGarde is outside the table, so Transition returns false and the call stays in
        // Sonne.
        Assert.False(appel.Transition(CallState.EnGarde));

        // Reaching EnLigne stamps AnsweredAt, and EndedAt stays null until a final state is
        // reached.
        Assert.True(appel.Transition(CallState.EnLigne));
        Assert.NotNull(appel.AnsweredAt);
        Assert.Null(appel.EndedAt);

        // The optional second argument is stored as FailureReason even for an ordinary end of
        // call.
        Assert.True(appel.Transition(CallState.Termine, "Raccroché"));
        Assert.NotNull(appel.EndedAt);
        Assert.Equal("Raccroché", appel.FailureReason);
        // Once the call is in Termine, no further transition is accepted.
        Assert.False(appel.Transition(CallState.EnLigne));
        // Only the three real changes reach the handler, in order; the repeated Sonne and the
        // refused EnGarde add nothing.
        Assert.Equal([CallState.Sonne, CallState.EnLigne, CallState.Termine], etats);
    }

    /// <summary>
    /// ToRecord carries the direction, the final state and the session Id formatted with "N" (32
    /// hex digits, no hyphens) as ClientCallId.
    /// </summary>
    [Fact]
    public void ToRecord_porte_le_numero_normalise_ou_le_brut_s_il_n_y_a_pas_de_chiffres()
    {
        var appel = new CallSession(CallDirection.Sortant, "+33 6 12 34 56 78");
        appel.Transition(CallState.Appel);
        appel.Transition(CallState.Echec, "Occupé");

        var record = appel.ToRecord();
        // "+33 6 12 34 56 78" is reduced to its digits, 33612345678, without the plus sign.
        Assert.Equal("33612345678", record.RemoteNumber);
        Assert.Equal(appel.Id.ToString("N"), record.ClientCallId);
        Assert.Equal(CallState.Echec, record.FinalState);
        Assert.Equal(CallDirection.Sortant, record.Direction);

        // A value with no digits is flagged IsAnonymous and goes through ToRecord unchanged
        // instead of becoming empty.
        var masque = new CallSession(CallDirection.Entrant, "anonymous");
        Assert.True(masque.IsAnonymous);
        Assert.Equal("anonymous", masque.ToRecord().RemoteNumber);
    }
}

public class PhoneNumberTests
{
    /// <summary>
    /// Normalize strips the sip:/sips: scheme, the host, the parameters and every non-digit, and
    /// drops a leading 00. So "0033 6 12 34 56 78" gives 33612345678, a national 06 number keeps
    /// its leading zero, and blank input gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("sip:+33612345678@pbx.local", "33612345678")]
    [InlineData("sips:201@pbx.local;transport=tls", "201")]
    [InlineData("0033 6 12 34 56 78", "33612345678")]
    [InlineData("06.12.34.56.78", "0612345678")]
    [InlineData("  ", "")]
    public void Normalize_garde_les_chiffres_sans_prefixe(string brut, string attendu)
    {
        Assert.Equal(attendu, PhoneNumber.Normalize(brut));
    }

    /// <summary>
    /// A national ten-digit number is grouped in pairs, and the +33 example comes out as +33 612
    /// 345 678. A short extension stays as it is, and an anonymous value becomes the label Numéro
    /// masqué.
    /// </summary>
    [Theory]
    [InlineData("0612345678", "06 12 34 56 78")]
    [InlineData("+33612345678", "+33 612 345 678")]
    [InlineData("201", "201")]
    [InlineData("anonymous", "Numéro masqué")]
    public void Format_groupe_les_chiffres(string brut, string attendu)
    {
        Assert.Equal(attendu, PhoneNumber.Format(brut));
    }

    /// <summary>
    /// SearchKey keeps the last nine digits. Thus 0612345678, +33612345678 and 0033612345678 share
    /// the key 612345678 and count as the same line, and an empty side never matches.
    /// </summary>
    [Fact]
    public void SameLine_et_SearchKey_comparent_sur_les_neuf_derniers_chiffres()
    {
        Assert.True(PhoneNumber.SameLine("0612345678", "+33 6 12 34 56 78"));
        Assert.False(PhoneNumber.SameLine("0612345678", "0612345679"));
        // 123456 and 0123456 differ only by a leading zero, yet they are not the same line, so
        // short numbers are not matched on a suffix.
        Assert.False(PhoneNumber.SameLine("123456", "0123456"));
        Assert.False(PhoneNumber.SameLine("", "0612345678"));
        Assert.Equal("612345678", PhoneNumber.SearchKey("+33612345678"));
        Assert.Equal(PhoneNumber.SearchKey("0612345678"), PhoneNumber.SearchKey("0033612345678"));
        Assert.Equal("201", PhoneNumber.SearchKey("201"));
    }

    /// <summary>
    /// IsDialable accepts spaces, brackets, hyphens, plus, star and hash around digits, but "*#"
    /// with no digit, letters and null are all refused. IsAnonymous ignores case and treats the
    /// empty string as anonymous.
    /// </summary>
    [Fact]
    public void IsDialable_et_IsAnonymous()
    {
        Assert.True(PhoneNumber.IsDialable("+33 (6) 12-34-56-78"));
        Assert.True(PhoneNumber.IsDialable("*21#"));
        Assert.False(PhoneNumber.IsDialable("*#"));
        Assert.False(PhoneNumber.IsDialable("06 12 ab"));
        Assert.False(PhoneNumber.IsDialable(null));

        Assert.True(PhoneNumber.IsAnonymous("Anonymous"));
        Assert.True(PhoneNumber.IsAnonymous("restricted"));
        Assert.True(PhoneNumber.IsAnonymous(""));
        Assert.False(PhoneNumber.IsAnonymous("0612345678"));
    }
}
