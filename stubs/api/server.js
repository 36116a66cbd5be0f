// Doublure du serveur de l'API CRM Selvinor : une petite réplique qui marche, en mémoire, pour les tests et
// pour essayer la console hors production. Données chargées de seed.json à chaque démarrage.
// Son côté licence refuse toujours : aucun réglage, route, donnée ni date ne rend une licence active.
// Démarrage : node stubs/api/server.js (port : PORT, 0 pour un port libre ; durée des jetons d'accès : ACCESS_TTL, en s).
'use strict';

const crypto = require('node:crypto');
const http = require('node:http');
const path = require('node:path');
const fs = require('node:fs');
const express = require('express');
const { Server } = require('socket.io');

const ACCESS_TTL = Number(process.env.ACCESS_TTL ?? 900) * 1000;
const seed = JSON.parse(fs.readFileSync(path.join(__dirname, 'seed.json'), 'utf8'));

// ---------------------------------------------------------------- numéros (règles de PhoneNumber)
function normalize(raw) {
  if (!raw || !String(raw).trim()) return '';
  let value = String(raw).trim();
  const sip = /^(sips?:)?([^@;]+)/.exec(value);
  if (sip) value = sip[2];
  value = value.replace(/[^\d+]/g, '');
  if (value.startsWith('00')) value = '+' + value.slice(2);
  return value.startsWith('+') ? value.slice(1) : value;
}
const searchKey = (raw) => normalize(raw).slice(-9);

// ---------------------------------------------------------------- données en mémoire
const tenant = seed.tenant;
const agents = seed.agents.map((a) => ({ ...a }));
const now = () => new Date().toISOString();
const contacts = seed.contacts.map(({ phone, ...c }) => ({
  ...c, phoneNormalized: normalize(phone), phoneDisplay: phone, createdAt: now(), updatedAt: now(),
}));
const calls = seed.calls.map((c) => ({ ...c }));
const presences = new Map();
const sessions = new Map();      // id → { agentId, revoked }
const accessTokens = new Map();  // jeton → { sessionId, expiresAt }
const refreshTokens = new Map(); // jeton → { sessionId, spent }
const mfaTokens = new Map();     // jeton → { agentId, expiresAt, spent }

const newId = (prefix) => prefix + '-' + crypto.randomUUID();
const token = () => crypto.randomBytes(24).toString('hex');

function fail(res, status, message, code) {
  res.status(status).json({ statusCode: status, message, code });
}

function issueTokens(sessionId) {
  const accessToken = token();
  const refreshToken = token();
  accessTokens.set(accessToken, { sessionId, expiresAt: Date.now() + ACCESS_TTL });
  refreshTokens.set(refreshToken, { sessionId, spent: false });
  return { accessToken, refreshToken };
}

function sessionOf(accessToken) {
  const entry = accessToken && accessTokens.get(accessToken);
  if (!entry || entry.expiresAt <= Date.now()) return null;
  const session = sessions.get(entry.sessionId);
  return session && !session.revoked ? { id: entry.sessionId, ...session } : null;
}

/** Ouvre une session ; les sessions précédentes de l'agent sont révoquées et leurs sockets prévenues. */
function openSession(agent) {
  for (const [id, s] of sessions) {
    if (s.agentId === agent.id && !s.revoked) {
      s.revoked = true;
      for (const socket of realtime.sockets.values()) {
        if (socket.data.sessionId === id) {
          socket.emit('session.revoked', { reason: 'Votre compte a été ouvert sur un autre poste.' });
          socket.disconnect(true);
        }
      }
    }
  }
  const id = newId('s');
  sessions.set(id, { agentId: agent.id, revoked: false });
  return {
    ...issueTokens(id),
    user: { id: agent.id, identifier: agent.identifier, fullName: agent.fullName, role: agent.role, mustChangePassword: agent.mustChangePassword },
    tenant: { id: tenant.id, code: tenant.code, name: tenant.name },
  };
}

function contactMini(contactId) {
  const c = contacts.find((x) => x.id === contactId);
  return c ? { id: c.id, fullName: c.fullName, company: c.company } : null;
}

const newestFirst = (a, b) => Date.parse(b.startedAt) - Date.parse(a.startedAt);

// ---------------------------------------------------------------- routes
const app = express();
app.use(express.json());
const api = express.Router();
app.use('/api/v1', api);

api.get('/public/tenants/:code', (req, res) => {
  if (req.params.code.toUpperCase() !== tenant.code) return fail(res, 404, 'Code entreprise inconnu.', 'TENANT_NOT_FOUND');
  const { code, name, tagline, logoLightUrl, city, country, status } = tenant;
  res.json({ code, name, tagline, logoLightUrl, city, country, status });
});

api.post('/auth/login', (req, res) => {
  const { companyCode, identifier, password } = req.body ?? {};
  const agent = String(companyCode ?? '').toUpperCase() === tenant.code
    && agents.find((a) => a.identifier === String(identifier ?? '').toLowerCase());
  if (!agent || agent.password !== password) {
    return fail(res, 401, 'Code entreprise, identifiant ou mot de passe incorrect.', 'INVALID_CREDENTIALS');
  }
  if (agent.mfaCode) {
    const mfaToken = token();
    mfaTokens.set(mfaToken, { agentId: agent.id, expiresAt: Date.now() + 5 * 60 * 1000, spent: false });
    return res.json({ mfaRequired: true, mfaToken });
  }
  res.json(openSession(agent));
});

api.post('/auth/2fa/verify', (req, res) => {
  const { mfaToken, code } = req.body ?? {};
  const entry = mfaTokens.get(mfaToken);
  if (!entry || entry.spent || entry.expiresAt <= Date.now()) {
    return fail(res, 401, 'Vérification expirée ou déjà utilisée : recommencez la connexion.', 'MFA_EXPIRED');
  }
  const agent = agents.find((a) => a.id === entry.agentId);
  if (String(code ?? '').trim() !== agent.mfaCode) return fail(res, 401, 'Code de vérification incorrect.', 'MFA_INVALID');
  entry.spent = true;
  res.json(openSession(agent));
});

api.post('/auth/refresh', (req, res) => {
  const entry = refreshTokens.get(req.body?.refreshToken);
  const session = entry && sessions.get(entry.sessionId);
  if (!entry || entry.spent || !session || session.revoked) {
    return fail(res, 401, 'Session expirée ou révoquée.', 'SESSION_INVALID');
  }
  entry.spent = true;
  res.json(issueTokens(entry.sessionId));
});

/** Jeton d'accès valide exigé ; sinon 401, pour que le client rafraîchisse. */
function authenticated(req, res, next) {
  const header = req.get('authorization') ?? '';
  const session = sessionOf(header.startsWith('Bearer ') ? header.slice(7) : null);
  if (!session) return fail(res, 401, 'Authentification requise.', 'UNAUTHORIZED');
  req.session = session;
  req.agent = agents.find((a) => a.id === session.agentId);
  next();
}

api.post('/auth/logout', authenticated, (req, res) => {
  sessions.get(req.session.id).revoked = true;
  res.status(204).end();
});

api.post('/auth/password', authenticated, (req, res) => {
  const { currentPassword, newPassword } = req.body ?? {};
  if (req.agent.password !== currentPassword) return fail(res, 400, 'Le mot de passe actuel est incorrect.', 'PASSWORD_INVALID');
  if (!newPassword) return fail(res, 400, 'Le nouveau mot de passe est vide.', 'PASSWORD_EMPTY');
  req.agent.password = newPassword;
  req.agent.mustChangePassword = false;
  res.status(204).end();
});

api.use('/desktop', authenticated);

api.get('/desktop/bootstrap', (req, res) => {
  fail(res, 403, "La licence de votre entreprise n'est pas active.", 'LICENCE_INACTIVE');
});

api.get('/desktop/licence', (req, res) => {
  res.json({ status: 'INACTIVE', expiresAt: null, token: null });
});

api.post('/desktop/presence', (req, res) => {
  const { state, reason, appVersion } = req.body ?? {};
  presences.set(req.agent.id, { state, reason, appVersion, at: now() });
  res.status(204).end();
});

api.get('/desktop/contacts', (req, res) => {
  const q = String(req.query.q ?? '').trim().toLowerCase();
  const digits = /^[\d\s.+()-]+$/.test(q) ? q.replace(/\D/g, '') : '';
  const items = contacts.filter((c) => !q
    || [c.fullName, c.email, c.company].some((f) => f && f.toLowerCase().includes(q))
    || (digits && [c.phoneNormalized, c.phoneDisplay.replace(/\D/g, '')].some((p) => p.includes(digits))));
  res.json({ items, total: items.length });
});

api.get('/desktop/contacts/lookup', (req, res) => {
  const key = searchKey(req.query.number);
  const contact = key ? contacts.find((c) => searchKey(c.phoneNormalized) === key) ?? null : null;
  const history = calls.filter((c) => key && searchKey(c.remoteNumber) === key).sort(newestFirst)
    .map(({ id, direction, startedAt, answeredAt, endedAt, finalState, outcome }) => ({ id, direction, startedAt, answeredAt, endedAt, finalState, outcome }));
  res.json({ contact, history });
});

api.post('/desktop/contacts', (req, res) => {
  const b = req.body ?? {};
  if (!String(b.fullName ?? '').trim()) return fail(res, 400, 'Le nom du contact est obligatoire.', 'CONTACT_NAME_REQUIRED');
  let contact = b.id ? contacts.find((c) => c.id === b.id) : null;
  if (b.id && !contact) return fail(res, 404, 'Contact introuvable.', 'CONTACT_NOT_FOUND');
  if (!contact) {
    contact = { id: newId('c'), createdAt: now() };
    contacts.push(contact);
  }
  Object.assign(contact, {
    fullName: b.fullName.trim(), company: b.company ?? null, phoneNormalized: normalize(b.phone), phoneDisplay: b.phone ?? '',
    email: b.email ?? null, city: b.city ?? null, segment: b.segment ?? null, notes: b.notes ?? null,
    flagged: Boolean(b.flagged), flaggedReason: b.flaggedReason ?? null, updatedAt: now(),
  });
  res.json(contact);
});

api.delete('/desktop/contacts/:id', (req, res) => {
  const index = contacts.findIndex((c) => c.id === req.params.id);
  if (index < 0) return fail(res, 404, 'Contact introuvable.', 'CONTACT_NOT_FOUND');
  contacts.splice(index, 1);
  res.status(204).end();
});

const withContact = (c) => { const { agentId, ...call } = c; return { ...call, contact: contactMini(c.contactId) }; };

api.get('/desktop/calls', (req, res) => {
  res.json(calls.filter((c) => c.agentId === req.agent.id).sort(newestFirst).map(withContact));
});

api.post('/desktop/calls', (req, res) => {
  const b = req.body ?? {};
  if (!['INBOUND', 'OUTBOUND'].includes(b.direction) || !['COMPLETED', 'MISSED', 'FAILED'].includes(b.finalState)) {
    return fail(res, 400, "Sens ou état final de l'appel invalide.", 'CALL_INVALID');
  }
  let call = b.clientCallId ? calls.find((c) => c.clientCallId === b.clientCallId && c.agentId === req.agent.id) : null;
  if (!call) {
    call = { id: newId('k'), agentId: req.agent.id, clientCallId: b.clientCallId ?? null };
    calls.push(call);
  }
  Object.assign(call, {
    direction: b.direction, remoteNumber: b.remoteNumber ?? '', remoteName: b.remoteName ?? null, contactId: b.contactId ?? null,
    startedAt: b.startedAt, answeredAt: b.answeredAt ?? null, endedAt: b.endedAt ?? null, finalState: b.finalState,
    outcome: b.outcome ?? null, notes: b.notes ?? null,
  });
  res.json(withContact(call));
});

// ---------------------------------------------------------------- temps réel
const server = http.createServer(app);
const io = new Server(server, { transports: ['websocket'], allowEIO3: true });
const realtime = io.of('/api/v1/realtime');
realtime.use((socket, next) => {
  const session = sessionOf(socket.handshake.auth?.token);
  if (!session) return next(new Error('Jeton invalide ou expiré.'));
  socket.data.sessionId = session.id;
  socket.join('agent:' + session.agentId);
  next();
});

server.listen(Number(process.env.PORT ?? 3000), '127.0.0.1', () => {
  console.log(`API de doublure à l'écoute sur http://127.0.0.1:${server.address().port}`);
});
