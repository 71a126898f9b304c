import express from 'express';
import { prisma } from '../db.js';
import { requireUser } from '../auth.js';
import { cartOf } from './cart.js';

const router = express.Router();

router.post('/api/orders', requireUser, async (req, res) => {
  const cart = await cartOf(req.userId);
  if (cart.items.length === 0) return res.status(400).json({ error: 'The cart is empty.' });
  const totalCents = cart.items.reduce((sum, item) => sum + item.quantity * item.product.priceCents, 0);
  const order = await prisma.order.create({ data: { userId: req.userId, totalCents } });
  await prisma.cartItem.deleteMany({ where: { cartId: cart.id } });
  res.status(201).json(order);
});

export default router;
