import express from 'express';
import { prisma } from '../db.js';
import { requireUser } from '../auth.js';

export const router = express.Router();

export async function cartOf(userId) {
  return prisma.cart.upsert({
    where: { userId },
    update: {},
    create: { userId },
    include: { items: { include: { product: true } } },
  });
}

router.get('/api/cart', requireUser, async (req, res) => {
  res.json(await cartOf(req.userId));
});

router.post('/api/cart/items', requireUser, async (req, res) => {
  const cart = await cartOf(req.userId);
  const item = await prisma.cartItem.create({
    data: { cartId: cart.id, productId: req.body.productId, quantity: req.body.quantity || 1 },
  });
  res.status(201).json(item);
});

router.delete('/api/cart/items/:itemId', requireUser, async (req, res) => {
  await prisma.cartItem.delete({ where: { id: Number(req.params.itemId) } });
  res.status(204).end();
});
