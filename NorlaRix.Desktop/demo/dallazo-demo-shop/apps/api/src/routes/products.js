import express from 'express';
import { prisma } from '../db.js';

const router = express.Router();

router.get('/api/products', async (req, res) => {
  res.json(await prisma.product.findMany({ orderBy: { name: 'asc' } }));
});

router.get('/api/products/:id', async (req, res) => {
  const product = await prisma.product.findUnique({ where: { id: Number(req.params.id) } });
  if (!product) return res.status(404).json({ error: 'No such product.' });
  res.json(product);
});

export default router;
