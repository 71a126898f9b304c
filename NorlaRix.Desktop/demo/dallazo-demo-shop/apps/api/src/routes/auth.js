import express from 'express';
import { prisma } from '../db.js';
import { signToken, requireUser } from '../auth.js';

const router = express.Router();

router.post('/api/auth/login', async (req, res) => {
  const user = await prisma.user.findUnique({ where: { email: req.body.email } });
  if (!user || user.password !== req.body.password) return res.status(401).json({ error: 'Wrong email or password.' });
  res.json({ token: signToken(user) });
});

router.get('/api/auth/me', requireUser, async (req, res) => {
  const user = await prisma.user.findUnique({ where: { id: req.userId } });
  res.json({ id: user.id, email: user.email, name: user.name });
});

export default router;
